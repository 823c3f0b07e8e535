/*
 * Pulls an iOS package's identifier, display name, version and icon out of the zip, and writes the
 * icon into the Pythons folder. ReadIpaFromPath finds the bundle's Info.plist, parses it, gathers
 * the icon's base names, then picks the largest matching PNG in the bundle folder. The icon may be
 * in Apple's CgBI variant, so FixPng rebuilds a standard PNG. It joins and inflates the image
 * data, runs Unfilter over every row, swaps the colour order and undoes premultiplied alpha, then
 * writes new chunks through WriteChunk. Zip entries are read with ReadApk.ReadEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Iteedee.ApkReader.Run;
using Melrivik.Constants;
using Melrivik.Models;

namespace Melrivik.Common
{
    /// <summary>
    /// Reads an .ipa's name, version, identifier and icon from Payload/&lt;name&gt;.app/Info.plist.
    /// </summary>
    public class ReadIpa
    {
        /// <summary>
        /// The largest PNG of the icon named in Info.plist is saved into the Pythons folder as it is
        /// (IconOriginPath) and as a standard PNG (IconFixedPath), under names that the next start
        /// deletes.
        /// </summary>
        public static IpaInfo ReadIpaFromPath(string path)
        {
            IpaInfo info = new IpaInfo();
            // The zip stays open to the end, since the chosen PNG is read from it after the scan.
            using (ZipFile zip = new ZipFile(path))
            {
                ZipEntry plistEntry = zip.Cast<ZipEntry>().First(e => Regex.IsMatch(e.Name, @"^Payload/[^/]+\.app/Info\.plist$"));
                // Keeps the trailing slash, e.g. "Payload/Demo.app/", so the StartsWith test below
                // limits the scan to that bundle.
                string appFolder = plistEntry.Name.Substring(0, plistEntry.Name.Length - "Info.plist".Length);
                NSDictionary plist = (NSDictionary)PropertyListParser.Parse(ReadApk.ReadEntry(zip, plistEntry.Name));
                info.Identifier = Text(plist, "CFBundleIdentifier");
                // Falls back to CFBundleName when no display name is set.
                info.Name = Text(plist, "CFBundleDisplayName") ?? Text(plist, "CFBundleName");
                // Short version, then build in full-width parentheses, e.g. "2.1" and "45" give
                // "2.1（45）".
                info.Version = Text(plist, "CFBundleShortVersionString") + "（" + Text(plist, "CFBundleVersion") + "）";

                // Names are gathered in order of preference: the CFBundleIcons dictionary, then
                // the top-level CFBundleIconFiles array, then the single CFBundleIconFile string;
                // each step tolerates a missing key.
                List<string> names = new List<string>();
                NSDictionary icons = plist.ObjectForKey("CFBundleIcons") as NSDictionary;
                NSDictionary primaryIcon = icons == null ? null : icons.ObjectForKey("CFBundlePrimaryIcon") as NSDictionary;
                AddIconNames(names, primaryIcon == null ? null : primaryIcon.ObjectForKey("CFBundleIconFiles"));
                AddIconNames(names, plist.ObjectForKey("CFBundleIconFiles"));
                AddIconNames(names, plist.ObjectForKey("CFBundleIconFile"));
                // The first name stands as the icon when no matching PNG turns up below.
                info.Icon = names.FirstOrDefault() ?? string.Empty;

                // The icon's files sit in the .app folder, named after it with a size suffix, such as
                // AppIcon60x60@3x.png for AppIcon60x60.
                ZipEntry largest = null;
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.Name.StartsWith(appFolder))
                    {
                        continue;
                    }
                    string file = entry.Name.Substring(appFolder.Length);
                    // A file matches when it lies directly in the bundle folder, ends in .png and
                    // starts with one of the names; the earliest such name in the list is
                    // recorded.
                    string name = names.FirstOrDefault(n => file.StartsWith(n) && file.EndsWith(".png") && !file.Contains("/"));
                    if (name != null && (largest == null || entry.Size > largest.Size))
                    {
                        largest = entry;
                        info.Icon = name;
                    }
                }
                if (largest != null)
                {
                    string pythons = AppDomain.CurrentDomain.BaseDirectory + PGYConstant.PYTHONS;
                    // The TickCount prefix keeps the files of successive reads apart; both saved
                    // copies share this name and differ only in their prefixes.
                    string fileName = Environment.TickCount + "-" + Path.GetFileName(largest.Name);
                    byte[] png = ReadApk.ReadEntry(zip, largest.Name);
                    info.IconOriginPath = Path.Combine(pythons, PGYConstant.IOSORIGINPICPRE + fileName);
                    File.WriteAllBytes(info.IconOriginPath, png);
                    info.IconFixedPath = Path.Combine(pythons, PGYConstant.IOSFIXEDPICPRE + fileName);
                    // FixPng returns a standard PNG untouched, so the two files can be identical.
                    File.WriteAllBytes(info.IconFixedPath, FixPng(png));
                }
            }
            return info;
        }

        private static string Text(NSDictionary plist, string key)
        {
            NSObject value = plist.ObjectForKey(key);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Adds the icon names of a CFBundleIconFiles array or a CFBundleIconFile string, without
        /// their ".png".
        /// </summary>
        private static void AddIconNames(List<string> names, NSObject value)
        {
            // An array gives each of its elements, any other value one name, and a missing key
            // none.
            IEnumerable<NSObject> values = value is NSArray ? (NSArray)value : value == null ? Enumerable.Empty<NSObject>() : new[] { value };
            foreach (NSObject name in values)
            {
                names.Add(Regex.Replace(name.ToString(), @"\.png$", ""));
            }
        }

        /// <summary>
        /// Turns Apple's CgBI PNG (a CgBI chunk first, image data deflated with no zlib header,
        /// pixels in BGRA with premultiplied alpha) into a standard PNG; a standard PNG comes back
        /// as it is.
        /// </summary>
        private static byte[] FixPng(byte[] png)
        {
            // Bytes 8 to 11 hold the first chunk's length, so bytes 12 to 15 are its type; a CgBI
            // file has CgBI there instead of IHDR.
            if (Encoding.ASCII.GetString(png, 12, 4) != "CgBI")
            {
                return png;
            }
            byte[] header = null;
            MemoryStream imageData = new MemoryStream();
            // Each chunk is 4 length bytes, 4 type bytes, the data and a 4-byte CRC, hence the
            // step of length + 12. Chunks other than IHDR and IDAT, the CgBI chunk included, are
            // dropped.
            for (int pos = 8; pos < png.Length; pos += ReadBigEndian(png, pos) + 12)
            {
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                if (type == "IHDR")
                {
                    // IHDR's 13 bytes hold width, height, bit depth, colour type and three method
                    // bytes; they go unchanged into the output.
                    header = png.Skip(pos + 8).Take(13).ToArray();
                }
                else if (type == "IDAT")
                {
                    // The image data may be split over several IDAT chunks, which together form
                    // one deflate stream.
                    imageData.Write(png, pos + 8, ReadBigEndian(png, pos));
                }
            }
            int width = ReadBigEndian(header, 0);
            int height = ReadBigEndian(header, 4);
            // Colour type 6 is RGBA, 4 bytes a pixel; anything else is taken as RGB with 3, with 8
            // bits a channel.
            int bytesPerPixel = header[9] == 6 ? 4 : 3;
            // Each row is one filter byte plus its pixels, e.g. a 180-pixel RGBA row takes 721
            // bytes.
            int stride = width * bytesPerPixel + 1;
            byte[] rows = new byte[stride * height];
            imageData.Position = 0;
            // Inflater(true) reads raw deflate with no zlib header, which is how CgBI stores its
            // data.
            using (InflaterInputStream inflater = new InflaterInputStream(imageData, new Inflater(true)))
            {
                int read = 0;
                // Read may return fewer bytes than asked, so the loop goes on until every row is
                // filled.
                while (read < rows.Length)
                {
                    read += inflater.Read(rows, read, rows.Length - read);
                }
            }

            // Every row is unfiltered before any pixel changes, since a row's filter refers to the
            // row above as it was stored.
            for (int y = 0; y < height; y++)
            {
                // y > 0 tells Unfilter whether a row above exists; for the first row the up and
                // up-left neighbours count as 0.
                Unfilter(rows, y * stride, stride, bytesPerPixel, y > 0);
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = y * stride + 1; x < (y + 1) * stride; x += bytesPerPixel)
                {
                    // Swaps the first and third bytes of each pixel, turning BGR(A) into RGB(A).
                    byte blue = rows[x];
                    rows[x] = rows[x + 2];
                    rows[x + 2] = blue;
                    // Pixels without an alpha channel count as opaque, so the division by 255
                    // leaves them as they are.
                    int alpha = bytesPerPixel == 4 ? rows[x + 3] : 255;
                    for (int c = 0; alpha > 0 && c < 3; c++)
                    {
                        // Undoes premultiplication with rounding: a channel of 64 at alpha 128
                        // gives (64 × 255 + 64) / 128 = 128. Results above 255 are capped, and a
                        // pixel with alpha 0 keeps its bytes.
                        rows[x + c] = (byte)Math.Min(255, (rows[x + c] * 255 + alpha / 2) / alpha);
                    }
                }
            }

            // A default Deflater writes the zlib header that a standard PNG needs.
            MemoryStream compressed = new MemoryStream();
            using (DeflaterOutputStream deflater = new DeflaterOutputStream(compressed, new Deflater()))
            {
                deflater.Write(rows, 0, rows.Length);
            }
            MemoryStream fixedPng = new MemoryStream();
            // The original 8-byte PNG signature is reused.
            fixedPng.Write(png, 0, 8);
            WriteChunk(fixedPng, "IHDR", header);
            WriteChunk(fixedPng, "IDAT", compressed.ToArray());
            WriteChunk(fixedPng, "IEND", new byte[0]);
            return fixedPng.ToArray();
        }

        /// <summary>
        /// Undoes the PNG filter of the row at start (its first byte names the filter) in place,
        /// and marks the row unfiltered.
        /// </summary>
        private static void Unfilter(byte[] rows, int start, int stride, int bytesPerPixel, bool hasPrevious)
        {
            // Types are 1 Sub, 2 Up, 3 Average and 4 Paeth; 0 and any other value keep a
            // prediction of 0.
            int filter = rows[start];
            // Zeroing the byte records filter type 0, so the rewritten PNG declares every row
            // unfiltered.
            rows[start] = 0;
            for (int i = 1; i < stride; i++)
            {
                // Index 0 is the filter byte, so the bytes of the first pixel (i up to
                // bytesPerPixel) have no left neighbour and use 0.
                int left = i > bytesPerPixel ? rows[start + i - bytesPerPixel] : 0;
                // The row above is already unfiltered, since rows are handled top to bottom in
                // place.
                int up = hasPrevious ? rows[start + i - stride] : 0;
                int upLeft = hasPrevious && i > bytesPerPixel ? rows[start + i - stride - bytesPerPixel] : 0;
                int prediction = 0;
                switch (filter)
                {
                    case 1: prediction = left; break;
                    case 2: prediction = up; break;
                    case 3: prediction = (left + up) / 2; break;
                    case 4:
                        // Paeth picks whichever neighbour is closest to left + up - upLeft,
                        // preferring left, then up, on ties.
                        int p = left + up - upLeft;
                        int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                        prediction = pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                        break;
                }
                // The byte cast wraps the sum modulo 256, e.g. 200 + 100 gives 44.
                rows[start + i] = (byte)(rows[start + i] + prediction);
            }
        }

        private static int ReadBigEndian(byte[] data, int pos)
        {
            // PNG stores its integers big-endian, most significant byte first.
            return data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            // The CRC covers the chunk type and data but not the length.
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            Crc32 crc = new Crc32();
            crc.Update(typeAndData);
            // The length counts only the data, written big-endian.
            stream.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            stream.Write(typeAndData, 0, typeAndData.Length);
            long value = crc.Value;
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
