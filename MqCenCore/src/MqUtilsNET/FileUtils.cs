using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace MqUtilsNET
{
    public static partial class MqFileUtils
    {
        /// <summary>
        /// Copies the file beside itself as name_yyyyMMddHHmmssfff.ext.bak; an older backup of the
        /// same millisecond is replaced.
        /// </summary>
        public static void Backup(string filePath)
        {
            string backup = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + "_"
                + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(filePath) + ".bak");
            File.Copy(filePath, backup, true);
        }

        /// <summary>
        /// The newest file of the folder whose name starts with the name and ends with the
        /// extension, other than excludeFilePath; null when there is none.
        /// </summary>
        public static FileInfo GetMostRecentFile(string folder, string fileNameWithoutExt, string extension, string excludeFilePath)
        {
            return new DirectoryInfo(folder).GetFiles(fileNameWithoutExt + "*." + extension)
                .Where(f => !String.Equals(f.FullName, Path.GetFullPath(excludeFilePath), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Comma-separated files with a header row; values may be in double quotes (with "" for a quote).
    /// </summary>
    public static partial class CSV
    {
        /// <summary>
        /// Writes the table with a header line, values in double quotes, comma separated, each
        /// line ending in CRLF; an existing file is replaced.
        /// </summary>
        public static void DataTableToCSVFile(DataTable table, string path)
        {
            File.WriteAllText(path, CyneZo.VNDataSet.ToCSV(table, true, "\r\n", ",", "\""));
        }

        /// <summary>
        /// The file as a table: a text column per header name, a row per line.
        /// </summary>
        public static DataTable CSVFileToDataSet(string filePath, bool trimValues)
        {
            DataTable table = new DataTable(Path.GetFileNameWithoutExtension(filePath));
            List<List<string>> lines = ReadLines(filePath);
            if (lines.Count == 0)
                return table;
            foreach (string header in lines[0])
                table.Columns.Add(trimValues ? header.Trim() : header, typeof(string));
            foreach (List<string> line in lines.Skip(1))
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < line.Count && i < table.Columns.Count; i++)
                    row[i] = trimValues ? line[i].Trim() : line[i];
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// The first value of each row after the header.
        /// </summary>
        public static List<string> GetIDsOfRows(string filePath)
        {
            return ReadLines(filePath).Skip(1).Select(l => l.Count > 0 ? l[0] : "").ToList();
        }

        private static List<List<string>> ReadLines(string filePath)
        {
            List<List<string>> lines = new List<List<string>>();
            string text = File.ReadAllText(filePath);
            List<string> line = new List<string>();
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                        value.Append(text[++i]);
                    else if (c == '"')
                        quoted = false;
                    else
                        value.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    line.Add(value.ToString());
                    value.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    line.Add(value.ToString());
                    value.Clear();
                    if (line.Any(v => v != ""))
                        lines.Add(line);
                    line = new List<string>();
                }
                else
                    value.Append(c);
            }
            line.Add(value.ToString());
            if (line.Any(v => v != ""))
                lines.Add(line);
            return lines;
        }
    }
}
