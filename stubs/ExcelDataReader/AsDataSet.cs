// Stands in for the ExcelDataReader.DataSet package (not served): the AsDataSet extension and its
// configuration classes, over the served ExcelDataReader's IExcelDataReader.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// The settings of each sheet's table.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// The first row names the columns.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet from its start into a table of the set, named after the sheet.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            DataSet set = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfig = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                set.Tables.Add(ReadSheet(reader, tableConfig.UseHeaderRow));
            }
            while (reader.NextResult());
            return set;
        }

        private static DataTable ReadSheet(IExcelDataReader reader, bool useHeaderRow)
        {
            DataTable table = new DataTable(reader.Name);
            bool first = true;
            while (reader.Read())
            {
                if (first)
                {
                    first = false;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = useHeaderRow ? Convert.ToString(reader.GetValue(i)) : "";
                        if (String.IsNullOrEmpty(name) || table.Columns.Contains(name))
                            name = "Column" + i;
                        table.Columns.Add(name, typeof(object));
                    }
                    if (useHeaderRow)
                        continue;
                }
                DataRow row = table.NewRow();
                for (int i = 0; i < reader.FieldCount && i < table.Columns.Count; i++)
                    row[i] = reader.GetValue(i) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
