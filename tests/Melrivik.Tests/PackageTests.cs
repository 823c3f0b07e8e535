using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Claunia.PropertyList;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Iteedee.ApkReader;
using Iteedee.ApkReader.Run;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melrivik.Tests
{
    /// <summary>
    /// Reading packages, and the upload and list calls against the service stand-in.
    /// </summary>
    public class PackageTests
    {
        /// <summary>
        /// Made with Debian's aapt: label @string/app_name (示例应用, and Sample for English),
        /// icon @drawable/icon, an 8x8 red PNG for mdpi and a 16x16 blue one for xhdpi.
        /// </summary>
        private static readonly string SampleApk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "sample.apk");
        private static readonly string Pythons = AppDomain.CurrentDomain.BaseDirectory + PGYConstant.PYTHONS;

        public PackageTests()
        {
            // xUnit builds a new instance for each test, so the folder exists before any reader
            // writes into it, whichever test runs first.
            Directory.CreateDirectory(Pythons);
        }

        [Fact]
        public void ReadApkReadsTheManifestAndSavesTheLargestIcon()
        {
            ApkInfo info = ReadApk.ReadApkFromPath(SampleApk);

            Assert.Equal("com.melrivik.sample", info.packageName);
            Assert.Equal("7", info.versionCode);
            Assert.Equal("2.3.1", info.versionName);
            Assert.Equal("示例应用", info.label);
            Assert.Equal(Pythons, Path.GetDirectoryName(info.IconOriginPath));
            Assert.Contains(PGYConstant.ANDROIDICONPICPRE, Path.GetFileName(info.IconOriginPath));
            using (Bitmap icon = new Bitmap(info.IconOriginPath))
            {
                // 16 wide and blue means the xhdpi icon was kept over the 8x8 red mdpi one; (3, 3)
                // lies inside either size.
                Assert.Equal(16, icon.Width);
                Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), icon.GetPixel(3, 3).ToArgb());
            }
        }

        [Fact]
        public void ReadApkTakesAPlainTextLabelAndAPackageWithoutIcon()
        {
            // This package has its label as plain text rather than a string resource, and no icon
            // at all, which must give a null path.
            ApkInfo info = ReadApk.ReadApkFromPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "plain-label.apk"));

            Assert.Equal("纯文本名称", info.label);
            Assert.Equal("0.9-beta", info.versionName);
            Assert.Null(info.IconOriginPath);
        }

        [Fact]
        public void ReadIpaReadsInfoPlistAndFixesTheCgbiIcon()
        {
            Color[,] pixels = new Color[6, 5];
            // Index order is [x, y], so the image is 6 wide and 5 high. Every channel stays in
            // 0..255: 40 * 5 = 200, 50 * 4 = 200 and 200 - 30 * 5 = 50.
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 6; x++)
                {
                    // Transparent, half transparent (whose premultiplied value divides back exactly), and opaque.
                    pixels[x, y] = x == y ? Color.FromArgb(0, 0, 0, 0) : x == y + 1 ? Color.FromArgb(128, 255, 0, 255) : Color.FromArgb(255, 40 * x, 50 * y, 200 - 30 * x);
                }
            }
            NSDictionary plist = new NSDictionary();
            plist.Add("CFBundleIdentifier", "com.melrivik.ios");
            plist.Add("CFBundleDisplayName", "演示");
            plist.Add("CFBundleName", "Demo");
            plist.Add("CFBundleShortVersionString", "1.2");
            plist.Add("CFBundleVersion", "34");
            NSDictionary primaryIcon = new NSDictionary();
            // Of the two names listed, the reader must pick AppIcon60x60; the 29x29 file is only
            // 2x2.
            primaryIcon.Add("CFBundleIconFiles", new NSArray(new NSString("AppIcon29x29"), new NSString("AppIcon60x60")));
            NSDictionary icons = new NSDictionary();
            icons.Add("CFBundlePrimaryIcon", primaryIcon);
            plist.Add("CFBundleIcons", icons);
            byte[] cgbi = Cgbi(pixels);
            // The 9x9 file under Frameworks matches the icon name with a higher scale, but the
            // bytes checked below are those of the @3x file in the app folder, so files below the
            // app folder must not be taken.
            string ipa = WriteZip(".ipa", new Dictionary<string, byte[]>
            {
                { "Payload/Demo.app/Info.plist", BinaryPropertyListWriter.WriteToArray(plist) },
                { "Payload/Demo.app/AppIcon29x29@2x.png", Cgbi(new Color[2, 2]) },
                { "Payload/Demo.app/AppIcon60x60@3x.png", cgbi },
                { "Payload/Demo.app/Frameworks/AppIcon60x60@9x.png", Cgbi(new Color[9, 9]) },
            });

            IpaInfo info = ReadIpa.ReadIpaFromPath(ipa);

            Assert.Equal("com.melrivik.ios", info.Identifier);
            Assert.Equal("演示", info.Name);
            // The build number goes in full-width parentheses after the short version.
            Assert.Equal("1.2（34）", info.Version);
            Assert.Equal("AppIcon60x60", info.Icon);
            Assert.Contains(PGYConstant.IOSORIGINPICPRE, Path.GetFileName(info.IconOriginPath));
            // The original path keeps the CgBI bytes as they were; only the fixed path holds a
            // converted PNG.
            Assert.Equal(cgbi, File.ReadAllBytes(info.IconOriginPath));
            Assert.Contains(PGYConstant.IOSFIXEDPICPRE, Path.GetFileName(info.IconFixedPath));
            using (Bitmap icon = new Bitmap(info.IconFixedPath))
            {
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 6; x++)
                    {
                        Color pixel = icon.GetPixel(x, y);
                        Assert.Equal(pixels[x, y].A, pixel.A);
                        // A fully transparent pixel keeps no colour once premultiplied, so only
                        // its alpha is compared.
                        if (pixel.A > 0)
                        {
                            Assert.Equal(pixels[x, y].ToArgb(), pixel.ToArgb());
                        }
                    }
                }
            }
        }

        [Fact]
        public void ReadIpaFallsBackToBundleNameAndIconFileAndKeepsAPlainPng()
        {
            // This package uses the older keys. With no CFBundleDisplayName the name comes from
            // CFBundleName, and CFBundleIconFile carries an extension that the Icon value drops.
            // The plist is XML, not binary, and the icon is a plain PNG.
            MemoryStream png = new MemoryStream();
            new Bitmap(3, 3).Save(png, System.Drawing.Imaging.ImageFormat.Png);
            string plist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>"
                + "<key>CFBundleIdentifier</key><string>com.melrivik.old</string><key>CFBundleName</key><string>Old</string>"
                + "<key>CFBundleShortVersionString</key><string>3.0</string><key>CFBundleVersion</key><string>300</string>"
                + "<key>CFBundleIconFile</key><string>Icon.png</string></dict></plist>";
            string ipa = WriteZip(".ipa", new Dictionary<string, byte[]>
            {
                { "Payload/Old.app/Info.plist", System.Text.Encoding.UTF8.GetBytes(plist) },
                { "Payload/Old.app/Icon.png", png.ToArray() },
            });

            IpaInfo info = ReadIpa.ReadIpaFromPath(ipa);

            Assert.Equal("Old", info.Name);
            Assert.Equal("3.0（300）", info.Version);
            Assert.Equal("Icon", info.Icon);
            // A PNG that is not CgBI is written out as the fixed icon byte for byte.
            Assert.Equal(png.ToArray(), File.ReadAllBytes(info.IconFixedPath));
        }

        [Fact]
        public void UploadedApkIsListedAndItsShortLinkKept()
        {
            string userKey = ServiceTests.Register(ServiceTests.NewEmail(), "secret1")["userKey"].ToString();
            ApkInfo info = ReadApk.ReadApkFromPath(SampleApk);
            JObject prepared = Prepare(userKey, "android", info.packageName);
            string shortcut = prepared["data"]["shortcutUrl"].ToString();
            // A fresh shortcut is only proposed: no app holds it until an upload, so the lookup by
            // shortcut must fail.
            Assert.Null(prepared["data"]["parentApp"]);
            Assert.NotEqual("0", AppKeyByShortcut(shortcut)["code"].ToString());

            List<int> progress = new List<int>();
            JObject uploaded = JObject.Parse(Upload(SampleApk, UploadFields(userKey, shortcut, info.label), (worker, e) => progress.Add(e.ProgressPercentage)));

            Assert.Equal("0", uploaded["code"].ToString());
            Assert.Equal(shortcut, uploaded["data"]["appShortcutUrl"].ToString());
            Assert.Equal(100, progress.Last());
            JToken app = ListMyPublished(userKey).Single();
            Assert.Equal(info.label, app["appName"].ToString());
            // The service keeps the file's bytes unchanged, so the listed size is the file's
            // length.
            Assert.Equal(new FileInfo(SampleApk).Length.ToString(), app["appFileSize"].ToString());
            Assert.Equal("2", app["appType"].ToString());
            Assert.Equal(info.packageName, app["appIdentifier"].ToString());
            // Preparing again for the same type and package gives back the same shortcut with the
            // settings of the last upload, "2" from UploadFields.
            JObject again = Prepare(userKey, "android", info.packageName);
            Assert.Equal(shortcut, again["data"]["shortcutUrl"].ToString());
            Assert.Equal("2", again["data"]["parentApp"]["a_is_publish_to_public"].ToString());
            Assert.Equal(app["appKey"].ToString(), AppKeyByShortcut(shortcut)["data"]["appKey"].ToString());
        }

        [Fact]
        public void AppListRowsTellChangesUnderTheirPropertyNames()
        {
            // The rows of MyAppListControl bind to these names.
            foreach (PropertyInfo property in typeof(AppModel).GetProperties())
            {
                // SetValue with "1" throws unless every public property is a string with a setter.
                // A new model for each property keeps an earlier event from being read; the last
                // name raised must be the property's own.
                AppModel model = new AppModel();
                string changed = null;
                model.PropertyChanged += (s, e) => changed = e.PropertyName;

                property.SetValue(model, "1");

                Assert.Equal(property.Name, changed);
            }
        }

        [Fact]
        public void IpaUploadOnAnotherUsersShortLinkIsRefusedWithAMessage()
        {
            string owner = ServiceTests.Register(ServiceTests.NewEmail(), "secret1")["userKey"].ToString();
            string other = ServiceTests.Register(ServiceTests.NewEmail(), "secret1")["userKey"].ToString();
            string shortcut = Prepare(owner, "android", "com.melrivik.sample")["data"]["shortcutUrl"].ToString();
            Assert.Equal("0", JObject.Parse(Upload(SampleApk, UploadFields(owner, shortcut, "示例应用"), null))["code"].ToString());
            // The other user prepares a package too, so the refusal comes from the shortcut being
            // taken, not from a missing prepare.
            Prepare(other, "ios", "com.melrivik.ios");

            NameValueCollection fields = UploadFields(other, shortcut, "演示");
            fields.Add("publishRange", "2");
            JObject refused = JObject.Parse(Upload(SampleApk, fields, null));

            Assert.NotEqual("0", refused["code"].ToString());
            Assert.NotEmpty(refused["message"].ToString());
            // The refused upload creates no app for the other user.
            Assert.Empty(ListMyPublished(other));
        }

        [Fact]
        public void CancelledUploadReturnsEmpty()
        {
            string userKey = ServiceTests.Register(ServiceTests.NewEmail(), "secret1")["userKey"].ToString();
            string shortcut = Prepare(userKey, "android", "com.melrivik.sample")["data"]["shortcutUrl"].ToString();
            string big = Path.GetTempFileName();
            // 4 MiB of zeros, so the upload is still sending when the first progress report asks
            // for the cancel.
            File.WriteAllBytes(big, new byte[4 * 1024 * 1024]);

            // As the info windows do: the cancel is asked for when progress is reported.
            string result = Upload(big, UploadFields(userKey, shortcut, "big"), (worker, e) => worker.CancelAsync());

            // A cancelled upload returns an empty string, and the service keeps nothing of it.
            Assert.Equal(string.Empty, result);
            Assert.Empty(ListMyPublished(userKey));
        }

        private static JObject Prepare(string userKey, string type, string packageName)
        {
            // Values go unescaped; the keys, types and package names used in these tests hold only
            // letters, digits and dots.
            return ServiceTests.Call(PGYConstant.UPLOADPREPARE, string.Format("uKey={0}&type={1}&packageName={2}&_api_key={3}", userKey, type, packageName, PGYConstant.API_KEY));
        }

        private static JObject AppKeyByShortcut(string shortcut)
        {
            return ServiceTests.Call(PGYConstant.APPKEYBYSHORTCUT, string.Format("shortcut={0}&_api_key={1}", shortcut, PGYConstant.API_KEY));
        }

        private static JArray ListMyPublished(string userKey)
        {
            JObject reply = ServiceTests.Call(PGYConstant.LISTMYPUBLISHED, string.Format("uKey={0}&_api_key={1}&page={2}", userKey, PGYConstant.API_KEY, "1"));
            return (JArray)reply["data"]["list"];
        }

        /// <summary>
        /// The fields that APKInfoWindow sends.
        /// </summary>
        private static NameValueCollection UploadFields(string userKey, string shortcut, string name)
        {
            return new NameValueCollection
            {
                { "_api_key", PGYConstant.API_KEY }, { "uKey", userKey }, { "isPublishToPublic", "2" }, { "password", "" },
                { "updateDescription", "首个版本" }, { "shortcut", shortcut }, { "name", name }
            };
        }

        /// <summary>
        /// Uploads through a BackgroundWorker as the info windows do, and waits for it.
        /// </summary>
        private static string Upload(string file, NameValueCollection fields, Action<BackgroundWorker, ProgressChangedEventArgs> onProgress)
        {
            // Both flags are needed: without them ReportProgress and CancelAsync throw
            // InvalidOperationException.
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            string result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // result is set inside DoWork, which ends before RunWorkerCompleted sets done, so it
            // is read only after the wait.
            worker.DoWork += (s, e) => result = PGYHttpRequest.HttpUploadFile(PGYConstant.APPUPLOAD, file, "file", fields, worker);
            worker.ProgressChanged += (s, e) => { if (onProgress != null) onProgress(worker, e); };
            worker.RunWorkerCompleted += (s, e) => done.Set();
            worker.RunWorkerAsync();
            // A stuck upload fails the test after 30 s instead of hanging it.
            Assert.True(done.WaitOne(30000));
            return result;
        }

        private static string WriteZip(string extension, Dictionary<string, byte[]> entries)
        {
            // A new name each time, so tests never share an archive.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            // Disposing the ZipOutputStream writes the central directory and closes the file, so
            // the archive is complete once the block ends.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    zip.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            return path;
        }

        /// <summary>
        /// An Apple CgBI PNG of the pixels: a CgBI chunk first, BGRA with premultiplied alpha, each
        /// row under another PNG filter, deflated with no zlib header.
        /// </summary>
        private static byte[] Cgbi(Color[,] pixels)
        {
            // The array is indexed [x, y], so dimension 0 is the width; at 4 bytes a pixel, 6
            // pixels give a stride of 24.
            int width = pixels.GetLength(0), height = pixels.GetLength(1), stride = width * 4;
            byte[] raw = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[x, y];
                    // Premultiplied and in BGRA order: 255 at alpha 128 becomes 255 * 128 / 255 =
                    // 128.
                    byte[] bgra = { (byte)(c.B * c.A / 255), (byte)(c.G * c.A / 255), (byte)(c.R * c.A / 255), c.A };
                    Array.Copy(bgra, 0, raw, y * stride + x * 4, 4);
                }
            }
            MemoryStream rows = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                // Rows cycle through filters 0 to 4 (None, Sub, Up, Average, Paeth), so a 5-row
                // image uses each once and the reader's unfiltering is exercised for all.
                int filter = y % 5;
                rows.WriteByte((byte)filter);
                for (int i = 0; i < stride; i++)
                {
                    // Neighbours are the same channel of the pixel to the left (4 bytes back) and
                    // of the row above, and 0 past the edge, as PNG filtering defines.
                    int left = i >= 4 ? raw[y * stride + i - 4] : 0;
                    int up = y > 0 ? raw[(y - 1) * stride + i] : 0;
                    int upLeft = y > 0 && i >= 4 ? raw[(y - 1) * stride + i - 4] : 0;
                    int p = left + up - upLeft;
                    // Ties go to left, then up, then upper left, as PNG's Paeth predictor
                    // requires.
                    int paeth = Math.Abs(p - left) <= Math.Abs(p - up) && Math.Abs(p - left) <= Math.Abs(p - upLeft) ? left : Math.Abs(p - up) <= Math.Abs(p - upLeft) ? up : upLeft;
                    // The average rounds down through integer division, as PNG does.
                    int[] predictions = { 0, left, up, (left + up) / 2, paeth };
                    // The cast keeps the difference modulo 256, as PNG filter arithmetic wraps.
                    rows.WriteByte((byte)(raw[y * stride + i] - predictions[filter]));
                }
            }
            MemoryStream data = new MemoryStream();
            // true leaves out the zlib header and checksum, giving raw deflate.
            using (DeflaterOutputStream deflater = new DeflaterOutputStream(data, new Deflater(Deflater.DEFAULT_COMPRESSION, true)))
            {
                // Disposing the deflater writes the last block and also closes data;
                // MemoryStream.ToArray still works on a closed stream.
                rows.WriteTo(deflater);
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            Chunk(png, "CgBI", new byte[] { 0x50, 0x00, 0x20, 0x02 });
            // Bit depth 8, colour type 6 (truecolour with alpha), then default compression and
            // filter methods and no interlace.
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// The length counts the data alone, not the type or the CRC.
        /// </summary>
        private static void Chunk(Stream png, string type, byte[] data)
        {
            // ReadIpa reads no CRC of Apple's chunks, so none is computed here.
            byte[] chunk = BigEndian(data.Length).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(data).Concat(new byte[4]).ToArray();
            png.Write(chunk, 0, chunk.Length);
        }

        private static byte[] BigEndian(int value)
        {
            // The byte casts keep the low 8 bits of each shift: 300 gives 00 00 01 2C.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
