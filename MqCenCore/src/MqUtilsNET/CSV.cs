using System.Data;
using System.IO;

using CyneZo;

namespace MqUtilsNET
{
    /// <summary>
    /// CSV files.
    /// </summary>
    public static partial class CSV
    {
        /// <summary>
        /// Writes the table with a header line, values in double quotes, comma separated, each
        /// line ending in CRLF; an existing file is replaced.
        /// </summary>
        public static void DataTableToCSVFile(DataTable table, string path)
        {
            File.WriteAllText(path, VNDataSet.ToCSV(table, true, "\r\n", ",", "\""));
        }
    }
}
