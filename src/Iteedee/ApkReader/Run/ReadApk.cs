/*
 * Extracts an Android package's package name, version code and name, label and icon from its
 * compiled AndroidManifest.xml, following resource references into the compiled resources.arsc
 * table. ReadApkFromPath reads both entries, builds a map from resource id to every configured
 * value with ReadResourceTable and ReadTypeChunk, then walks the manifest's chunks and resolves
 * the wanted attributes through ValueText. String pools in both files are decoded by
 * ReadStringPool, and ReadShort and ReadInt read the formats' fixed-width fields. For the icon it
 * saves the chosen PNG into the Pythons folder through ExtractApkFile and records its path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Melrivik.Constants;

namespace Iteedee.ApkReader.Run
{
    /// <summary>
    /// Reads an APK's name, version, package name and icon from its binary AndroidManifest.xml,
    /// resolving resource references through resources.arsc.
    /// </summary>
    public class ReadApk
    {
        /// <summary>
        /// Chunk types of Android's binary XML and resource table formats, and the two value types
        /// that need their own handling.
        /// </summary>
        private const int RES_STRING_POOL_TYPE = 0x0001;
        private const int RES_XML_START_ELEMENT_TYPE = 0x0102;
        private const int RES_TABLE_PACKAGE_TYPE = 0x0200;
        private const int RES_TABLE_TYPE_TYPE = 0x0201;
        private const int TYPE_REFERENCE = 0x01;
        private const int TYPE_STRING = 0x03;

        /// <summary>
        /// The icon is saved into the Pythons folder under a name holding ANDROIDICONPICPRE, so that
        /// the next start deletes it; IconOriginPath is that file's full path.
        /// </summary>
        public static ApkInfo ReadApkFromPath(string path)
        {
            byte[] manifest;
            byte[] table;
            // Both entries are copied into memory so the zip is closed before parsing; ReadEntry
            // gives null for a missing entry.
            using (ZipFile zip = new ZipFile(path))
            {
                manifest = ReadEntry(zip, "AndroidManifest.xml");
                table = ReadEntry(zip, "resources.arsc");
            }
            // Without resources.arsc the map is empty and every reference resolves to null.
            Dictionary<uint, List<ResValue>> resources = table == null ? new Dictionary<uint, List<ResValue>>() : ReadResourceTable(table);

            ApkInfo info = new ApkInfo();
            string icon = null;
            List<string> strings = null;
            // Chunks begin after the 8-byte file header; each holds its type at +0, header size at
            // +2 and total size at +4, and the step jumps a whole chunk.
            for (int pos = 8; pos < manifest.Length; pos += ReadInt(manifest, pos + 4))
            {
                int type = ReadShort(manifest, pos);
                if (type == RES_STRING_POOL_TYPE)
                {
                    // The manifest's string pool precedes its elements; element and attribute
                    // names below are indexes into it.
                    strings = ReadStringPool(manifest, pos);
                }
                if (type != RES_XML_START_ELEMENT_TYPE)
                {
                    continue;
                }
                // The element's extension follows the node header: name index at +4, then the
                // attributes' start, size and count as 16-bit fields, the start counted from here.
                int element = pos + ReadShort(manifest, pos + 2);
                string name = strings[ReadInt(manifest, element + 4)];
                int attributeStart = ReadShort(manifest, element + 8);
                int attributeSize = ReadShort(manifest, element + 10);
                int attributeCount = ReadShort(manifest, element + 12);
                for (int i = 0; i < attributeCount; i++)
                {
                    // Attributes are fixed-size records: namespace, name, raw string, then a typed
                    // value whose type byte sits at +15 and data at +16.
                    int attribute = element + attributeStart + i * attributeSize;
                    string attributeName = strings[ReadInt(manifest, attribute + 4)];
                    int rawValue = ReadInt(manifest, attribute + 8);
                    // A raw value of -1 means the attribute has no literal string, so ValueText
                    // falls back to the typed data.
                    ResValue value = new ResValue { dataType = manifest[attribute + 15], data = (uint)ReadInt(manifest, attribute + 16), text = rawValue == -1 ? null : strings[rawValue] };
                    // Names are compared without their namespace, so only the element and
                    // attribute names decide.
                    if (name == "manifest" && attributeName == "package")
                    {
                        info.packageName = ValueText(value, resources, false);
                    }
                    else if (name == "manifest" && attributeName == "versionCode")
                    {
                        info.versionCode = ValueText(value, resources, false);
                    }
                    else if (name == "manifest" && attributeName == "versionName")
                    {
                        info.versionName = ValueText(value, resources, false);
                    }
                    else if (name == "application" && attributeName == "label")
                    {
                        info.label = ValueText(value, resources, false);
                    }
                    else if (name == "application" && attributeName == "icon")
                    {
                        // Only the icon asks ValueText for the densest PNG among the resource's
                        // values.
                        icon = ValueText(value, resources, true);
                    }
                }
            }

            // When no icon attribute resolves to a PNG, nothing is saved and IconOriginPath stays
            // unset.
            if (!string.IsNullOrEmpty(icon))
            {
                string pythons = AppDomain.CurrentDomain.BaseDirectory + PGYConstant.PYTHONS;
                // TickCount goes both into the saved name and, as index, into ExtractFileAndSave;
                // the move then expects the file at pythons\{index}-{file name}, e.g.
                // res/mipmap-xxxhdpi-v4/ic_launcher.png at 51234 becomes
                // android_icon_51234-ic_launcher.png.
                int index = Environment.TickCount;
                // The path is lowercased here and in the extraction call alike, so the two names
                // agree.
                string fileName = string.Format("{0}-{1}", index, Path.GetFileName(icon.ToLower()));
                ExtractApkFile.ExtractFileAndSave(path, icon.ToLower(), pythons, index);
                info.IconOriginPath = Path.Combine(pythons, PGYConstant.ANDROIDICONPICPRE + fileName);
                File.Move(Path.Combine(pythons, fileName), info.IconOriginPath);
            }
            return info;
        }

        /// <summary>
        /// One value of a resource in one configuration of resources.arsc.
        /// </summary>
        private class ResValue
        {
            /// <summary>
            /// dataType and data are the raw type and data of the value; density and
            /// isDefaultLanguage come from the configuration of the type chunk that held it, and
            /// text is set only for strings.
            /// </summary>
            public int dataType;
            public uint data;
            public int density;
            public bool isDefaultLanguage;
            public string text;
        }

        /// <summary>
        /// The value as text: a reference is followed into the resources, taking the default
        /// language's value, or for an icon the PNG of the highest density.
        /// </summary>
        private static string ValueText(ResValue value, Dictionary<uint, List<ResValue>> resources, bool icon)
        {
            // A literal or pooled string wins over the typed data.
            if (value.text != null)
            {
                return value.text;
            }
            if (value.dataType != TYPE_REFERENCE)
            {
                // Any other non-reference value, integer or boolean, becomes its data as a signed
                // decimal, e.g. a versionCode of 0x10 gives "16".
                return ((int)value.data).ToString();
            }
            List<ResValue> values;
            if (!resources.TryGetValue(value.data, out values))
            {
                // A reference whose id is not in the table yields null.
                return null;
            }
            ResValue best = null;
            string bestText = null;
            foreach (ResValue candidate in values)
            {
                // Each candidate is resolved recursively, so a reference to another resource is
                // followed to its final text.
                string text = ValueText(candidate, resources, icon);
                // For an icon only values ending in .png count and only a strictly higher density
                // replaces the pick, so XML icons are skipped and equal densities keep the first;
                // e.g. 160 and 640 give the 640 one. Otherwise the first value stays unless a
                // later one is in the default language and the kept one is not.
                if (icon ? text != null && text.EndsWith(".png") && (best == null || candidate.density > best.density)
                         : best == null || (candidate.isDefaultLanguage && !best.isDefaultLanguage))
                {
                    best = candidate;
                    bestText = text;
                }
            }
            // Null when no candidate qualified, such as an icon with no PNG value.
            return bestText;
        }

        /// <summary>
        /// Every simple value of resources.arsc by resource id; string values carry their text from
        /// the table's string pool.
        /// </summary>
        private static Dictionary<uint, List<ResValue>> ReadResourceTable(byte[] data)
        {
            Dictionary<uint, List<ResValue>> resources = new Dictionary<uint, List<ResValue>>();
            List<string> strings = null;
            // Scanning starts after the table header, whose size is read from +2; the top-level
            // chunks are the global string pool and the packages.
            for (int pos = ReadShort(data, 2); pos < data.Length; pos += ReadInt(data, pos + 4))
            {
                int type = ReadShort(data, pos);
                if (type == RES_STRING_POOL_TYPE)
                {
                    // This pool holds the string values of all packages; the packages' own type
                    // and key pools sit inside them and are never read here, so strings stays the
                    // value pool.
                    strings = ReadStringPool(data, pos);
                }
                if (type != RES_TABLE_PACKAGE_TYPE)
                {
                    continue;
                }
                // The package id forms the top byte of each resource id, e.g. 0x7F.
                uint packageId = (uint)ReadInt(data, pos + 8);
                int packageEnd = pos + ReadInt(data, pos + 4);
                // Only type chunks are read within the package; type specs and nested pools are
                // stepped over by their sizes.
                for (int chunk = pos + ReadShort(data, pos + 2); chunk < packageEnd; chunk += ReadInt(data, chunk + 4))
                {
                    if (ReadShort(data, chunk) == RES_TABLE_TYPE_TYPE)
                    {
                        ReadTypeChunk(data, chunk, packageId, strings, resources);
                    }
                }
            }
            return resources;
        }

        private static void ReadTypeChunk(byte[] data, int chunk, uint packageId, List<string> strings, Dictionary<uint, List<ResValue>> resources)
        {
            // The table of entry offsets starts right after this header.
            int headerSize = ReadShort(data, chunk + 2);
            int typeId = data[chunk + 8];
            // Flags: 0x01 sparse (index and offset pairs), 0x02 offsets of 16 bits, both in units of 4 bytes.
            int flags = data[chunk + 9];
            int entryCount = ReadInt(data, chunk + 12);
            // Entry offsets are counted from entriesStart.
            int entriesStart = chunk + ReadInt(data, chunk + 16);
            // ResTable_config: language at byte 8, density at byte 14.
            int config = chunk + 20;
            // A language of 0 means the configuration names none, so its values are the defaults.
            bool isDefaultLanguage = ReadShort(data, config + 8) == 0;
            int density = ReadShort(data, config + 14);
            for (int i = 0; i < entryCount; i++)
            {
                int index = i;
                int offset;
                // In a sparse chunk each record names its own entry index; the other forms use the
                // loop position.
                if ((flags & 0x01) != 0)
                {
                    index = ReadShort(data, chunk + headerSize + i * 4);
                    offset = ReadShort(data, chunk + headerSize + i * 4 + 2) * 4;
                }
                else if ((flags & 0x02) != 0)
                {
                    offset = ReadShort(data, chunk + headerSize + i * 2);
                    // 0xFFFF marks an absent entry in the 16-bit form; ReadShort gives it
                    // unsigned, so it is tested before scaling.
                    offset = offset == 0xFFFF ? -1 : offset * 4;
                }
                else
                {
                    // A 32-bit offset of 0xFFFFFFFF reads as -1 through ReadInt and marks an
                    // absent entry.
                    offset = ReadInt(data, chunk + headerSize + i * 4);
                }
                if (offset == -1)
                {
                    continue;
                }
                int entry = entriesStart + offset;
                // An entry starts with its size, then its flags, then its key index.
                int entryFlags = ReadShort(data, entry + 2);
                ResValue value = new ResValue { density = density, isDefaultLanguage = isDefaultLanguage };
                if ((entryFlags & 0x0008) != 0)
                {
                    // A compact entry holds its data type in the flags' high byte and its data after them.
                    value.dataType = entryFlags >> 8;
                    value.data = (uint)ReadInt(data, entry + 4);
                }
                else if ((entryFlags & 0x0001) == 0)
                {
                    // The value follows the entry header, whose size is the entry's first field;
                    // its type byte is at +3 and data at +4.
                    int resValue = entry + ReadShort(data, entry);
                    value.dataType = data[resValue + 3];
                    value.data = (uint)ReadInt(data, resValue + 4);
                }
                else
                {
                    // A bag (style, array, plural) is never a label, version or icon.
                    continue;
                }
                if (value.dataType == TYPE_STRING)
                {
                    // A string value's data is an index into the global string pool.
                    value.text = strings[(int)value.data];
                }
                // Ids combine package, type and entry index, e.g. package 0x7F, type 0x0B and
                // index 1 give 0x7F0B0001, the form the manifest's references take.
                uint id = packageId << 24 | (uint)typeId << 16 | (uint)index;
                // Each configuration adds its own value under the same id, so one id gathers e.g.
                // a value per density or language.
                if (!resources.ContainsKey(id))
                {
                    resources[id] = new List<ResValue>();
                }
                resources[id].Add(value);
            }
        }

        /// <summary>
        /// The strings of the string pool chunk at pos, in UTF-8 or UTF-16 as its flags say.
        /// </summary>
        private static List<string> ReadStringPool(byte[] data, int pos)
        {
            // The pool header holds the string count at +8, flags at +16 and the start of the
            // string data at +20; the 32-bit offset table follows the header.
            int count = ReadInt(data, pos + 8);
            // Flag 0x100 marks UTF-8 strings; without it they are UTF-16.
            bool utf8 = (ReadInt(data, pos + 16) & 0x100) != 0;
            int stringsStart = pos + ReadInt(data, pos + 20);
            int offsets = pos + ReadShort(data, pos + 2);
            List<string> strings = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                // Offsets are counted from the start of the string data.
                int at = stringsStart + ReadInt(data, offsets + i * 4);
                if (utf8)
                {
                    // Character count, then byte count, each one byte or two when the high bit is set.
                    at += (data[at] & 0x80) != 0 ? 2 : 1;
                    int length = data[at] & 0x7F;
                    if ((data[at] & 0x80) != 0)
                    {
                        // A two-byte length holds 15 bits, e.g. 0x85 0x20 give 5 × 256 + 32 = 1312
                        // bytes; at then points at the length's last byte, so the text starts one
                        // further.
                        length = length << 8 | data[++at];
                    }
                    strings.Add(Encoding.UTF8.GetString(data, at + 1, length));
                }
                else
                {
                    // A UTF-16 length counts characters in one 16-bit word, or two when the high
                    // bit is set; the text follows it at two bytes a character.
                    int length = ReadShort(data, at);
                    if ((length & 0x8000) != 0)
                    {
                        length = (length & 0x7FFF) << 16 | ReadShort(data, at + 2);
                        at += 2;
                    }
                    strings.Add(Encoding.Unicode.GetString(data, at + 2, length * 2));
                }
            }
            return strings;
        }

        /// <summary>
        /// The entry's bytes, or null when the package has no such entry.
        /// </summary>
        internal static byte[] ReadEntry(ZipFile zip, string name)
        {
            ZipEntry entry = zip.GetEntry(name);
            if (entry == null)
            {
                return null;
            }
            using (Stream stream = zip.GetInputStream(entry))
            using (MemoryStream memory = new MemoryStream())
            {
                // The whole entry is copied into memory; ReadIpa reads its entries through this
                // method too.
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static int ReadShort(byte[] data, int pos)
        {
            // Unsigned 16-bit, so 0xFFFF stays 65535 rather than -1.
            return BitConverter.ToUInt16(data, pos);
        }

        private static int ReadInt(byte[] data, int pos)
        {
            // Signed, so a field of 0xFFFFFFFF reads as -1, which the absent-entry and raw-string
            // tests rely on.
            return BitConverter.ToInt32(data, pos);
        }
    }
}
