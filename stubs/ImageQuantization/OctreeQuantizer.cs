// Stand-in for the outside ImageQuantization library that ImageTool uses to save GIFs; no package
// registry serves it. Own code written from ImageTool's call: octree colour reduction to an 8bpp
// indexed bitmap whose palette holds at most maxColors colours.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageQuantization
{
    public class OctreeQuantizer
    {
        private class Node
        {
            public Node[] Children;
            public bool IsLeaf;
            public long Count, Red, Green, Blue;
            public int Index;
        }

        private readonly int maxColors, maxColorBits;
        private readonly List<Node>[] reducible;
        private Node root;
        private int leafCount;

        public OctreeQuantizer(int maxColors, int maxColorBits)
        {
            // Accepts up to 256 colours, while the library's constructor throws for more than 255,
            // since it keeps one palette entry for transparency.
            if (maxColors < 1 || maxColors > 256)
                throw new ArgumentOutOfRangeException("maxColors");
            if (maxColorBits < 1 || maxColorBits > 8)
                throw new ArgumentOutOfRangeException("maxColorBits");
            this.maxColors = maxColors;
            this.maxColorBits = maxColorBits;
            reducible = new List<Node>[maxColorBits];
        }

        public Image Quantize(Image source)
        {
            int width = source.Width, height = source.Height;
            int[] pixels = new int[width * height];
            using (Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(copy))
                    g.DrawImage(source, new Rectangle(0, 0, width, height));
                BitmapData data = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), pixels, y * width, width);
                copy.UnlockBits(data);
            }

            root = new Node();
            leafCount = 0;
            for (int i = 0; i < maxColorBits; i++)
                reducible[i] = new List<Node>();
            foreach (int argb in pixels)
            {
                Add(argb);
                while (leafCount > maxColors)
                    Reduce();
            }

            Bitmap result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = result.Palette;
            List<Color> colors = new List<Color>();
            BuildPalette(root, colors);
            for (int i = 0; i < palette.Entries.Length; i++)
                palette.Entries[i] = i < colors.Count ? colors[i] : Color.Black;
            result.Palette = palette;

            BitmapData target = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    row[x] = (byte)Find(pixels[y * width + x]).Index;
                Marshal.Copy(row, 0, new IntPtr(target.Scan0.ToInt64() + (long)y * target.Stride), width);
            }
            result.UnlockBits(target);
            return result;
        }

        private static int ChildIndex(int argb, int level)
        {
            int shift = 7 - level;
            return (((argb >> (16 + shift)) & 1) << 2) | (((argb >> (8 + shift)) & 1) << 1) | ((argb >> shift) & 1);
        }

        private void Add(int argb)
        {
            Node node = root;
            for (int level = 0; !node.IsLeaf; level++)
            {
                if (level == maxColorBits)
                {
                    node.IsLeaf = true;
                    leafCount++;
                    break;
                }
                if (node.Children == null)
                {
                    node.Children = new Node[8];
                    reducible[level].Add(node);
                }
                int i = ChildIndex(argb, level);
                if (node.Children[i] == null)
                    node.Children[i] = new Node();
                node = node.Children[i];
            }
            node.Count++;
            node.Red += (argb >> 16) & 0xFF;
            node.Green += (argb >> 8) & 0xFF;
            node.Blue += argb & 0xFF;
        }

        /// <summary>
        /// Merges the children of the deepest reducible node into it.
        /// </summary>
        private void Reduce()
        {
            int level = maxColorBits - 1;
            while (reducible[level].Count == 0)
                level--;
            List<Node> nodes = reducible[level];
            Node node = nodes[nodes.Count - 1];
            nodes.RemoveAt(nodes.Count - 1);
            foreach (Node child in node.Children)
            {
                if (child == null)
                    continue;
                node.Count += child.Count;
                node.Red += child.Red;
                node.Green += child.Green;
                node.Blue += child.Blue;
                leafCount--;
            }
            node.Children = null;
            node.IsLeaf = true;
            leafCount++;
        }

        private static void BuildPalette(Node node, List<Color> colors)
        {
            if (node.IsLeaf)
            {
                node.Index = colors.Count;
                // Alpha is dropped here: Add sums only red, green and blue, so fully transparent
                // pixels become opaque palette colours like any other. The ImageQuantization
                // library's OctreeQuantizer instead maps pixels with zero alpha to a transparent
                // entry kept at palette index maxColors, and it builds only maxColors - 1 opaque
                // colours.
                colors.Add(Color.FromArgb((int)(node.Red / node.Count), (int)(node.Green / node.Count), (int)(node.Blue / node.Count)));
                return;
            }
            if (node.Children != null)
                foreach (Node child in node.Children)
                    if (child != null)
                        BuildPalette(child, colors);
        }

        private Node Find(int argb)
        {
            Node node = root;
            for (int level = 0; !node.IsLeaf; level++)
                node = node.Children[ChildIndex(argb, level)];
            return node;
        }
    }
}
