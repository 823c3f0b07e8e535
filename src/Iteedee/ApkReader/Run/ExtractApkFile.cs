/*
 * Copies a named entry out of an APK (zip) archive into a folder, naming the copy with a
 * caller-supplied index prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace Iteedee.ApkReader.Run
{
    public class ExtractApkFile
    {

        /// <summary>
        /// Entry names are lower-cased but fileResourceLocation is not, so it must already be
        /// lower-case to match. Output is "{index}-{last path segment}", e.g. index 2 and
        /// "res/drawable/icon.png" give "2-icon.png". File.Create overwrites, so a later matching
        /// entry replaces an earlier copy.
        /// </summary>
        public static void ExtractFileAndSave(string APKFilePath, string fileResourceLocation, string FilePathToSave,int index)
        {
            // The ZipInputStream only walks the entry list; the entry bytes are read through a
            // separate ZipFile on a second read handle.
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(@APKFilePath)))
            {
                using (FileStream fsr = new FileStream(APKFilePath, FileMode.Open, FileAccess.Read))
                {
                    ZipFile zipFile = new ZipFile(fsr);
                    ZipEntry entry;
                    while ((entry = s.GetNextEntry()) != null)
                    {
                        if (entry.Name.ToLower() == fileResourceLocation)
                        {
                            string fullFileName = Path.Combine(FilePathToSave, string.Format("{0}-{1}", index, fileResourceLocation.Split('/').Last()));
                            using (Stream stream = zipFile.GetInputStream(entry))
                            {
                                using (FileStream fs = File.Create(fullFileName))
                                {
                                    try
                                    {
                                        stream.CopyTo(fs);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
