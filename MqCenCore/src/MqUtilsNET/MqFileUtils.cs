using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static partial class MqFileUtils
    {
        /// <summary>
        /// Copies the file beside itself as name_yyyyMMddHHmmssfff.ext.bak; an older backup of the same millisecond is replaced.
        /// </summary>
        public static void Backup(string path)
        {
            string backup = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" +
                DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(path) + ".bak");
            File.Copy(path, backup, true);
        }
    }
}
