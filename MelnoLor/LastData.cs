using System.IO;

namespace MelnoLor
{
    /// <summary>
    /// The LAST data files: the range files of the previous exports (name_first-last.range.xml in
    /// the output folder), which the next export is compared with.
    /// </summary>
    static class LastData
    {
        /// <summary>
        /// The LAST data files whose names start with the base name ("" for all of them).
        /// </summary>
        public static string[] Files(string folder, string baseName)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, baseName + "*.range.xml") : new string[0];
        }

        /// <summary>
        /// Deletes them, so that the next export sends every row again.
        /// </summary>
        public static void DeleteFiles(string folder, string baseName)
        {
            foreach (string file in Files(folder, baseName))
                File.Delete(file);
        }
    }
}
