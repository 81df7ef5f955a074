/*
 * Builds a 2048 by 2048 safety sign texture from embedded PNG artwork and paints four digit cards
 * onto it from the number that leads a text line. Initialize copies the board image into the
 * caller's texture and sets how it is sampled. The first time it runs, it also cuts the digit
 * atlas into 48 cached tiles that all later calls share. Paint needs that cache: it maps each of
 * the four characters from Digits to a tile and uploads the result with mipmaps.
 */
using System;
using System.IO;
using UnityEngine;

namespace KerbalMemorial
{
    internal static class SafetySignArtwork
    {
        internal const int Width = 2048;
        internal const int Height = 2048;
        internal const float WorldAspect = 2f / 3f;
        private const int TileWidth = 192;
        private const int TileHeight = 440;
        private const int DigitCount = 12;
        private const int CardCount = 4;
        private const int TileY = 458;
        private static readonly int[] TileX = { 883, 1149, 1416, 1683 };
        private static Color32[][] digitTiles;
        private const string ResourcePrefix = "KerbalMemorial.Artwork.";

        /// <summary>
        /// Reads an embedded resource under the fixed prefix fully into a byte array, and throws
        /// when no resource by that name exists.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream stream = typeof(SafetySignArtwork).Assembly.GetManifestResourceStream(
                ResourcePrefix + name))
            {
                if (stream == null)
                    throw new InvalidOperationException("Missing sign artwork: " + name);
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// The texture must be the full board size, since the board's pixels are written into it
        /// whole. The board check runs on every call, but the digit atlas is cut only once.
        /// </summary>
        internal static void Initialize(Texture2D texture)
        {
            {
                Texture2D board = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    if (!board.LoadImage(Resource("SignBoard.png"), false)
                            || board.width != Width || board.height != Height)
                        throw new InvalidOperationException("Invalid safety sign board texture.");
                    texture.SetPixels32(board.GetPixels32());
                }
                finally
                {
                    UnityEngine.Object.Destroy(board);
                }
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 16;
            texture.mipMapBias = -0.5f;
            // digitTiles is static, so later calls for other textures reuse the tiles already cut.
            if (digitTiles != null)
                return;
            {
                Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    // The atlas is 12 tiles of 192 pixels across by 4 tiles of 440 pixels down,
                    // which gives 2304 by 1760.
                    if (!atlas.LoadImage(Resource("SignDigits.png"), false)
                            || atlas.width != 2304 || atlas.height != 1760)
                        throw new InvalidOperationException(
                            "Invalid safety sign digit atlas.");
                    Color32[] pixels = atlas.GetPixels32();
                    Color32[][] tiles = new Color32[DigitCount * CardCount][];
                    for (int i = 0; i < tiles.Length; i++)
                    {
                        tiles[i] = new Color32[TileWidth * TileHeight];
                        // Tile i holds digit column i % 12 for card i / 12. Unity's pixel rows
                        // start at the bottom, so card 0 comes from the top band. For example, i =
                        // 14 is column 2 of card 1, starting at x 384 and row (4 - 1 - 1) * 440 =
                        // 880.
                        int column = i % DigitCount;
                        int sourceX = column * TileWidth;
                        int sourceTop = (CardCount - 1 - i / DigitCount) * TileHeight;
                        for (int row = 0; row < TileHeight; row++)
                            Array.Copy(
                                pixels,
                                (sourceTop + row) * atlas.width + sourceX,
                                tiles[i],
                                row * TileWidth,
                                TileWidth);
                    }
                    // The cache is set only after every tile is filled, so a failed load leaves it
                    // null and the next call tries again.
                    digitTiles = tiles;
                }
                finally
                {
                    UnityEngine.Object.Destroy(atlas);
                }
            }
        }

        internal static void Paint(Texture2D texture, string firstLine)
        {
            if (digitTiles == null)
                throw new InvalidOperationException(
                    "Safety sign artwork not initialized.");
            string digits = Digits(firstLine);
            for (int i = 0; i < CardCount; i++)
            {
                char c = digits[i];
                // Digits 0 to 9 map to tiles 0 to 9, a dash maps to tile 10, and anything else,
                // such as a blank, maps to tile 11. Each card position uses its own set of twelve
                // tiles.
                int index = c >= '0' && c <= '9' ? c - '0' : c == '-' ? 10 : 11;
                // Each card goes at its own TileX column, and all cards sit at the same height.
                texture.SetPixels32(
                    TileX[i], TileY, TileWidth, TileHeight,
                    digitTiles[i * DigitCount + index], 0);
            }
            // Apply(true, false) rebuilds the mipmaps and keeps the pixels readable so the texture
            // can be painted again.
            texture.Apply(true, false);
        }

        /// <summary>
        /// Always returns exactly four characters. For example, " 0042 km" trims to "0042 km", its
        /// leading digits "0042" lose their zeros to give "42", and padding makes "  42". "12345"
        /// becomes "9999", "000" becomes "0", and text that does not start with a digit gives four
        /// blanks.
        /// </summary>
        private static string Digits(string firstLine)
        {
            if (string.IsNullOrEmpty(firstLine))
                return "    ";
            firstLine = firstLine.Trim();
            // A line starting with three dashes shows a dash on all four cards.
            if (firstLine.StartsWith("---", StringComparison.Ordinal))
                return "----";
            int length = 0;
            while (length < firstLine.Length
                    && firstLine[length] >= '0' && firstLine[length] <= '9')
                length++;
            if (length == 0)
                return "    ";
            string value = firstLine.Substring(0, length).TrimStart('0');
            if (value.Length == 0)
                value = "0";
            if (value.Length > CardCount)
                value = "9999";
            return value.PadLeft(CardCount, ' ');
        }
    }
}
