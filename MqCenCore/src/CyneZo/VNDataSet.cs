/*
 * Turns a DataTable into delimited text with an optional header line. Every header and value
 * passes through VNString.QuoteValue with the wrap character.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;

namespace CyneZo {
	public class VNDataSet {
		public static string ToCSV(DataTable sourceTable, bool includeHeaders, string sRowDelim, string sColDelim, string sValWrapChar) {
			string returnVal = "";
			IEnumerable<string> fieldValues;

			if (includeHeaders) {
				IEnumerable<string> columnNames = sourceTable.Columns.Cast<DataColumn>().Select(column => VNString.QuoteValue(column.ColumnName, sValWrapChar));
				returnVal = string.Join(sColDelim, columnNames) + sRowDelim;
			}
			fieldValues = null;
			foreach (DataRow row in sourceTable.Rows) {
				fieldValues = row.ItemArray.Select(field => VNString.QuoteValue(field.ToString(), sValWrapChar)).ToArray();
				// Every line, the last included, ends with sRowDelim, and DBNull values become
				// empty strings through ToString.
				returnVal += string.Join(sColDelim, fieldValues) + sRowDelim;
			}

			return returnVal;
		}
	}
}
