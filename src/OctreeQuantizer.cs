/*
 * Quantize drives the whole process. ReadPixels copies the source into 32-bit bytes, and AddColour
 * inserts each run of equal pixels. Reduce is called after every insert until the leaf count fits.
 * BuildPalette then numbers the leaves, GetPaletteIndex maps each pixel, and WritePixels fills the
 * locked 8bpp bitmap. root, reducible and leafCount hold the tree for one call only and are reset
 * at its start and cleared at its end. One instance therefore handles one image at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WTD_Editor
{
    /// <summary>
    /// Reduces an image to an 8bpp indexed bitmap with an octree: every colour of the
    /// source is inserted into a tree (one level per colour bit), the deepest branches are
    /// merged until at most maxColors leaves remain, the leaves form the palette and each
    /// pixel is mapped to its palette index by walking the tree again.
    /// </summary>
    public class OctreeQuantizer
    {
        private class Node
        {
            /// <summary>
            /// Set at creation for nodes at depth maxColorBits, or later when Reduce merges a
            /// node's children.
            /// </summary>
            public bool leaf;
            /// <summary>
            /// Channel sums weighted by pixel count; the average is sum / pixelCount. long is
            /// needed because an int would overflow past about 8.4 million pixels of value 255.
            /// </summary>
            public long pixelCount, red, green, blue;
            public int paletteIndex;
            public Node[] children;
            /// <summary>
            /// Links internal nodes of one level into a stack headed by reducible[level].
            /// </summary>
            public Node nextReducible;

            public Node(bool leaf)
            {
                this.leaf = leaf;
                if (!leaf)
                {
                    children = new Node[8];
                }
            }
        }

        private int maxColors;
        private int maxColorBits;
        private Node root;
        /// <summary>
        /// One stack per level 0..maxColorBits - 1; leaves at depth maxColorBits are never listed.
        /// </summary>
        private Node[] reducible;
        private int leafCount;

        public OctreeQuantizer(int maxColors, int maxColorBits)
        {
            // Clamped to 1..256 because an 8bpp palette holds 256 entries, and to 1..8 bits
            // because ChildIndex reads bits 7 down to 0 of each channel.
            this.maxColors = Math.Max(1, Math.Min(256, maxColors));
            this.maxColorBits = Math.Max(1, Math.Min(8, maxColorBits));
        }

        public Bitmap Quantize(Image source)
        {
            int width = source.Width;
            int height = source.Height;
            // Format32bppArgb bytes come as blue, green, red, alpha per pixel, hence the +2, +1
            // and +0 offsets below.
            byte[] argb = ReadPixels(source, width, height);

            root = new Node(false);
            reducible = new Node[maxColorBits];
            leafCount = 0;
            // The root is listed on level 0 so Reduce can merge it as a last resort.
            AddToReducible(root, 0);

            // Build the tree; consecutive equal pixels are only counted, not re-walked.
            int count = width * height;
            int i = 0;
            while (i < count)
            {
                // Whole pixels are compared, alpha included, so colours differing only in alpha
                // form separate runs that reach the same leaf.
                int colour = BitConverter.ToInt32(argb, i * 4);
                int run = 1;
                while (i + run < count && BitConverter.ToInt32(argb, (i + run) * 4) == colour)
                {
                    run++;
                }
                AddColour(argb[i * 4 + 2], argb[i * 4 + 1], argb[i * 4], run);
                // Merging a node with a single child removes no leaf, so this can take several
                // rounds.
                while (leafCount > maxColors)
                {
                    Reduce();
                }
                i += run;
            }

            // Unused palette entries stay black.
            Bitmap result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = result.Palette;
            Color[] entries = palette.Entries;
            for (int e = 0; e < entries.Length; e++)
            {
                entries[e] = Color.Black;
            }
            int paletteCount = 0;
            // Leaves are numbered depth-first; there are at most maxColors, and so at most 256 of
            // them.
            BuildPalette(root, entries, ref paletteCount);
            // Palette returns a copy, so the edited entries only take effect when assigned back.
            result.Palette = palette;

            // Map every pixel to its palette index, again reusing the last lookup.
            byte[] indices = new byte[count];
            int lastColour = 0;
            byte lastIndex = 0;
            for (int p = 0; p < count; p++)
            {
                int colour = BitConverter.ToInt32(argb, p * 4);
                // p == 0 forces a lookup, since lastColour's starting 0 is also a real colour
                // (transparent black).
                if (p == 0 || colour != lastColour)
                {
                    lastColour = colour;
                    lastIndex = (byte)GetPaletteIndex(argb[p * 4 + 2], argb[p * 4 + 1], argb[p * 4]);
                }
                indices[p] = lastIndex;
            }
            WritePixels(result, indices, width, height);

            root = null;
            reducible = null;
            return result;
        }

        private byte[] ReadPixels(Image source, int width, int height)
        {
            byte[] argb = new byte[width * height * 4];
            using (Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(copy))
                {
                    // SourceCopy keeps alpha instead of blending onto the empty copy, and
                    // nearest-neighbour with half-pixel offset keeps a 1:1 copy without smoothing.
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData data = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Rows are addressed through Stride, which can include padding, and are
                        // packed tightly at width * 4 bytes in argb.
                        IntPtr row = new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride);
                        Marshal.Copy(row, argb, y * width * 4, width * 4);
                    }
                }
                finally
                {
                    copy.UnlockBits(data);
                }
            }
            return argb;
        }

        private void WritePixels(Bitmap result, byte[] indices, int width, int height)
        {
            BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    IntPtr row = new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride);
                    // 8bpp rows are padded to a multiple of 4 bytes; width 10 gives stride 12.
                    // Each row is therefore copied separately.
                    Marshal.Copy(indices, y * width, row, width);
                }
            }
            finally
            {
                result.UnlockBits(data);
            }
        }

        /// <summary>
        /// Takes bit (7 - level) of each channel, with red as the high bit. At level 0, r = 200, g
        /// = 100, b = 50 have top bits 1, 0, 0, giving child 4.
        /// </summary>
        private static int ChildIndex(int r, int g, int b, int level)
        {
            int shift = 7 - level;
            return (((r >> shift) & 1) << 2) | (((g >> shift) & 1) << 1) | ((b >> shift) & 1);
        }

        private void AddToReducible(Node node, int level)
        {
            node.nextReducible = reducible[level];
            reducible[level] = node;
        }

        private void AddColour(int r, int g, int b, int pixels)
        {
            Node node = root;
            int level = 0;
            while (!node.leaf)
            {
                int index = ChildIndex(r, g, b, level);
                Node child = node.children[index];
                if (child == null)
                {
                    // With maxColorBits 5, leaves sit at depth 5, so colours sharing the top 5
                    // bits of every channel share a leaf.
                    child = new Node(level + 1 == maxColorBits);
                    if (child.leaf)
                    {
                        leafCount++;
                    }
                    else
                    {
                        AddToReducible(child, level + 1);
                    }
                    node.children[index] = child;
                }
                node = child;
                level++;
            }
            // After merges the walk can stop at a shallower leaf, which then absorbs the colour.
            node.pixelCount += pixels;
            node.red += (long)r * pixels;
            node.green += (long)g * pixels;
            node.blue += (long)b * pixels;
        }

        // Merges the children of the most recently added node on the deepest level that
        // still has internal nodes. Deeper levels are always emptied first, so all the
        // children being merged are leaves.
        private void Reduce()
        {
            int level = maxColorBits - 1;
            // level > 0 stops at the root. The root is merged only when all deeper levels are
            // empty, which leaves one leaf. Since maxColors is at least 1, Reduce is never called
            // again after that.
            while (level > 0 && reducible[level] == null)
            {
                level--;
            }
            Node node = reducible[level];
            // Pops the most recently added node on that level.
            reducible[level] = node.nextReducible;
            node.nextReducible = null;

            int merged = 0;
            foreach (Node child in node.children)
            {
                if (child != null)
                {
                    node.pixelCount += child.pixelCount;
                    node.red += child.red;
                    node.green += child.green;
                    node.blue += child.blue;
                    merged++;
                }
            }
            node.children = null;
            node.leaf = true;
            // Several leaves become one: merging 3 children lowers leafCount by 2.
            leafCount += 1 - merged;
        }

        private void BuildPalette(Node node, Color[] entries, ref int paletteCount)
        {
            if (node.leaf)
            {
                node.paletteIndex = paletteCount;
                if (node.pixelCount > 0 && paletteCount < entries.Length)
                {
                    // Integer average, for example a red sum of 600 over 3 pixels gives 200; alpha
                    // is always 255.
                    entries[paletteCount] = Color.FromArgb(255,
                        (int)(node.red / node.pixelCount),
                        (int)(node.green / node.pixelCount),
                        (int)(node.blue / node.pixelCount));
                }
                paletteCount++;
                return;
            }
            foreach (Node child in node.children)
            {
                if (child != null)
                {
                    BuildPalette(child, entries, ref paletteCount);
                }
            }
        }

        // Every source colour was inserted, so its path always ends in a leaf.
        private int GetPaletteIndex(int r, int g, int b)
        {
            Node node = root;
            for (int level = 0; !node.leaf; level++)
            {
                // The walk ends at the first leaf, which after merges may lie above depth
                // maxColorBits.
                node = node.children[ChildIndex(r, g, b, level)];
            }
            return node.paletteIndex;
        }
    }
}
