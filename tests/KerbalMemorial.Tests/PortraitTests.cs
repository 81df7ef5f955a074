/*
 * Checks PortraitQuality.IsUsable against small synthetic brightness grids, and
 * PortraitCache.Decode against a sample PNG, a corrupted copy, zero bytes and an overlong base64
 * string.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>Which captured images are kept as portraits, and which saved ones are trusted.</summary>
    public class PortraitTests
    {
        /// <summary>
        /// Builds a row-major grid in which index i maps to x = i % width and y = i / width; for
        /// example, width 8 and i = 10 give (2, 1).
        /// </summary>
        private static int[] Image(int width, int height, Func<int, int, int> light) =>
            Enumerable.Range(0, width * height).Select(i => light(i % width, i / width)).ToArray();

        [Fact]
        public void FlatAndNoisyImagesAreRejected()
        {
            Assert.True(PortraitQuality.IsUsable(Image(8, 8, (x, y) => x * 30 + y * 20), 8, 8));
            // A nearly constant grid is rejected as flat, and a checkerboard of 0 and 300 is
            // rejected as noisy.
            Assert.False(PortraitQuality.IsUsable(Image(8, 8, (x, y) => 300 + x), 8, 8));
            Assert.False(PortraitQuality.IsUsable(Image(8, 8, (x, y) => (x + y) % 2 * 300), 8, 8));
            // Three values cannot fill a 2 by 2 image.
            Assert.False(PortraitQuality.IsUsable(new int[3], 2, 2));
        }

        [Fact]
        public void DecodeRejectsOversizedOrInvalidPortraits()
        {
            byte[] png = File.ReadAllBytes(Path.Combine(Host.Repo, "examples", "jebediah.png"));
            UnityEngine.Texture2D texture = PortraitCache.Decode(Convert.ToBase64String(png));
            Assert.Equal(64, texture.width);
            // Byte 18 lies in the PNG header's width field, so this turns the declared width of 64
            // into 320.
            png[18] = 1;
            Assert.Null(PortraitCache.Decode(Convert.ToBase64String(png)));
            Assert.Null(PortraitCache.Decode(Convert.ToBase64String(new byte[30])));
            // A base64 string of 100004 characters, which would decode to 75003 bytes, is also
            // refused.
            Assert.Null(PortraitCache.Decode(new string('A', 100004)));
        }
    }
}
