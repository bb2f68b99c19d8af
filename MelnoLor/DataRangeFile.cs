/*
 * Builds file-name suffixes from a numeric range: for example, 3 and 7 give "_3-7.range.xml" or
 * "_3-7.diff.xml".
 */
using MqUtilsNET;
using CyneZo;
using System.Xml.Serialization;

namespace MelnoLor
{
    class DataRangeFile
    {
        public static string FileSuffix(int firstInRange, int lastInRange)
        {
            return "_" + firstInRange + "-" + lastInRange + ".range.xml";
        }

        public static string FileDiffSuffix(int firstInRange, int lastInRange)
        {
            return "_" + firstInRange + "-" + lastInRange + ".diff.xml";
        }
    }
}
