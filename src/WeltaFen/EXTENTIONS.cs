/*
 * Extension helpers that gzip a ZPackage's contents in place and format second counts as short
 * duration text. Compress replaces the package with one byte array of gzip data, and Decompress
 * reads that array back and reloads the package.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace WeltaFen
{
    public static class EXTENTIONS
    {
        public static void Compress(this ZPackage pkg, CompressionLevel mode = CompressionLevel.Optimal)
        {
            // The whole package content is compressed, whatever the read position.
            byte[] data = pkg.GetArray();
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, mode)) gzip.Write(data, 0, data.Length);
                // ToArray is evaluated after GZipStream disposal flushes the
                // trailer.
                byte[] compressed = output.ToArray();
                pkg.Clear();
                // Stored as one byte array, which Decompress reads back with ReadByteArray.
                pkg.Write(compressed);
            }
        }

        public static void Decompress(this ZPackage pkg)
        {
            // Reads back the byte array that Compress wrote, and leaves the package holding the
            // gunzipped data at position 0, ready to be read.
            byte[] data = Utils.Decompress(pkg.ReadByteArray());
            pkg.Clear();
            pkg.Load(data);
        }

        /// <summary>
        /// Units larger than seconds are omitted when zero, while seconds always appear; 3725 gives
        /// "01h 02m 05s", and 86400 gives "01d 00s".
        /// </summary>
        public static string ToTime(this Int32 seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            string text = "";
            if (t.Days > 0) text += string.Format("{0:D2}d ", t.Days);
            if (t.Hours > 0) text += string.Format("{0:D2}h ", t.Hours);
            if (t.Minutes > 0) text += string.Format("{0:D2}m ", t.Minutes);
            return text + string.Format("{0:D2}s", t.Seconds);
        }
        /// <summary>
        /// Like ToTime but without seconds; the result keeps a trailing space, and anything under
        /// 60 gives "", for example 3725 gives "01h 02m ".
        /// </summary>
        public static string ToTimeNoS(this Int32 seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            string text = "";
            if (t.Days > 0) text += string.Format("{0:D2}d ", t.Days);
            if (t.Hours > 0) text += string.Format("{0:D2}h ", t.Hours);
            if (t.Minutes > 0) text += string.Format("{0:D2}m ", t.Minutes);
            return text;
        }
    }
}
