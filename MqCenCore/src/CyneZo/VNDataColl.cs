/*
 * Wraps a DataRow with typed readers and writers that check for the column first, and lets a
 * DataSet's first table be enumerated as those wrappers. Each instance getter forwards to a static
 * overload that takes the row. Each getter returns a fixed default when the column is absent:
 * empty string, 0, zero-tick DateTime, false, 0m or null. IsChangedInTable reuses the string
 * getter to compare this row with a matching row in another table. VNDataRowCollection is its own
 * enumerator, so its cursor is shared state.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using MqUtilsNET;

namespace CyneZo {
	public class VNDataRow {
		public DataRow DataRow;
		public VNDataRow() {}
		public VNDataRow(DataRow row) {
			DataRow = row;
		}
		/// <summary>
		/// Any exception from the lookup is caught, so a null row or a detached row yields false
		/// rather than throwing.
		/// </summary>
		public static bool ColumnExists(DataRow row, string columnName) {
			bool found = false;
			try {
				DataColumnCollection dataColumns = row.Table.Columns;
				if (dataColumns.Contains(columnName)) {
					found = true;
				}
			} catch (Exception) {
				found = false;
			}
			return found;
		}
		public string Get(string columnName) {
			bool columnExists;
			return Get(this.DataRow, columnName, out columnExists);
		}
		public string Get(string columnName, out bool columnExists) {
			columnExists = false;
			return Get(this.DataRow, columnName, out columnExists);
		}
		public static string Get(DataRow row, string columnName) {
			bool columnExists;
			return Get(row, columnName, out columnExists);
		}
		/// <summary>
		/// All string reads end here; columnExists lets a caller tell a missing column from a value
		/// that IfNull turned into an empty string.
		/// </summary>
		public static string Get(DataRow row, string columnName, out bool columnExists) {
			string sItem = "";

			columnExists = ColumnExists(row, columnName);

			if (columnExists) {
				sItem = MqUtilsNET.MqCenUtils.IfNull(row[columnName]);
			}
			return sItem;
		}
		/// <summary>
		/// Unlike the other getters, this returns the raw cell object with no conversion; null
		/// means only that the column is missing.
		/// </summary>
		public object GetO(string columnName) {
			object item = null;
			if (ColumnExists(this.DataRow, columnName)) {
				item = this.DataRow[columnName];
			}
			return item;
		}
		public int GetL(string columnName) {
			return GetL(this.DataRow, columnName);
		}
		public static int GetL(DataRow row, string columnName) {
			int returnVal = 0;
			if (ColumnExists(row, columnName)) {
				returnVal = MqCenUtils.IfNullL(row[columnName]);
			}
			return returnVal;
		}
		public DateTime GetD(string columnName) {
			return GetD(this.DataRow, columnName);
		}
		public static DateTime GetD(DataRow row, string columnName) {
			// The default is zero ticks, the smallest DateTime.
			DateTime returnVal = new DateTime(0);
			if (ColumnExists(row, columnName)) {
				returnVal = MqCenUtils.IfNullDate(row[columnName]);
			}
			return returnVal;
		}
		public Boolean GetB(string columnName) {
			return GetB(this.DataRow, columnName);
		}
		public static Boolean GetB(DataRow row, string columnName) {
			Boolean returnVal = false;
			if (ColumnExists(row, columnName)) {
				returnVal = MqCenUtils.IfNullBoolean(row[columnName]);
			}
			return returnVal;
		}
		public decimal GetC(string columnName) {
			return GetC(this.DataRow, columnName);
		}
		public static decimal GetC(DataRow row, string columnName) {
			decimal returnVal;
			returnVal= 0;
			if (ColumnExists(row, columnName)) {
				returnVal = MqCenUtils.IfNullCurrency(row[columnName]);
			}
			return returnVal;
		}
		/// <summary>
		/// Finds the first row in dataSearchIn whose uniqueField matches this row, then compares
		/// every non-excluded column of this row's table as strings. It returns NotFound with no
		/// match, Different at the first mismatch, otherwise Same. An exception is logged and the
		/// result reached so far is returned. A column missing from the other table reads as "", so
		/// it counts as different only when this row's value is non-empty.
		/// </summary>
		public ComparisonResults IsChangedInTable(DataTable dataSearchIn, string uniqueField, string[] excludeColumns) {
			//excludeColumns: Will not check these columns when checking for changes.
			ComparisonResults ret = ComparisonResults.NotFound;
			string val;
			try {
				val = this.Get(uniqueField);
				var matchingRows = dataSearchIn.Select(MqCenUtils.BracketString(uniqueField) + "=" + VNString.SurroundSingleQuote(val));
				if (matchingRows != null && matchingRows.Count() > 0) {
					DataRow source;
					source = matchingRows[0];
					ret = ComparisonResults.Same;
					foreach (DataColumn column in DataRow.Table.Columns) {
						bool compareColumn = true;
						// Exclusion names match regardless of case.
						if (excludeColumns != null && excludeColumns.Contains(column.ColumnName, StringComparer.CurrentCultureIgnoreCase)) {
							compareColumn = false;
						}

						if (compareColumn) {
							string thiscolVal;
							string colVal;
							bool exists;
							thiscolVal = this.Get(column.ColumnName);
							colVal = Get(source, column.ColumnName, out exists);
							if (thiscolVal != colVal) {
								MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Value of column [" + column.ColumnName + "] is [" + thiscolVal + "] in row [" + uniqueField + "]=[" + val + "], which is different vs Last data: " + colVal);
								ret = ComparisonResults.Different;
								break;
							}
						}
					}
				} else {
					MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Row with [" + uniqueField + "]=[" + val + "] not found in Last data. ");
				}
			} catch (Exception ex) {
				MqEventLog.LogError(ex);
			}
			return ret;
		}
		/// <summary>
		/// Writes the trimmed string form back into each non-empty cell. The first failed
		/// assignment is logged and stops the loop, leaving later columns untrimmed.
		/// </summary>
		public static void TrimAllValues(DataRow row) {
			try {
				if (row != null) {
					foreach (DataColumn column in row.Table.Columns) {
						if (!MqCenUtils.IsNullOrEmpty(row[column.ColumnName])) {
							bool exists;
							row[column] = Get(row, column.ColumnName, out exists).Trim();
						}
					}
				}
			} catch (Exception ex) {
				MqEventLog.LogError(ex);
			}
		}
		/// <summary>
		/// Unknown column names are ignored without error.
		/// </summary>
		public void Set(string columnName, string value) {
			if (ColumnExists(this.DataRow, columnName)) {
				this.DataRow[columnName] = value;
			}
		}
		public void Set(int columnIdx, string value) {
			// Writes only when the index is below the column count, e.g. with 3 columns, indices 0
			// to 2.
			if (this.DataRow.Table.Columns.Count >= (columnIdx + 1)) {
				this.DataRow[columnIdx] = value;
			}
		}
		/// <summary>
		/// Tries the name as given, then lower-case, then upper-case; returns null if none match or
		/// the lookup throws.
		/// </summary>
		public static DataColumn GetDataColumn(string columnName, DataColumnCollection columns) {
			DataColumn result = null;
			try {
				result = columns[columnName];
				if (result == null) {
					result = columns[columnName.ToLower()];
				}
				if (result == null) {
					result = columns[columnName.ToUpper()];
				}
			} catch (Exception ex) {
				MqEventLog.LogError(ex);
			}
			return result;
		}
	}
	/// <summary>
	/// Enumerating one instance from several loops moves a single shared cursor. MoveNext returns
	/// false until GetEnumerator has set the inner enumerator.
	/// </summary>
	public class VNDataRowCollection : IEnumerable, IEnumerator {
		private IEnumerator _enumerator;
		private DataRowCollection _drc;
		public VNDataRowCollection(DataSet ds) {
			// Only the first table is used; a null or table-less DataSet leaves _drc null, so
			// enumeration yields nothing.
			if (ds != null && ds.Tables.Count > 0) {
				_drc = ds.Tables[0].Rows;
			}
		}
		IEnumerator IEnumerable.GetEnumerator() {
			if (_drc != null) {
				_enumerator = _drc.GetEnumerator();
			}
			return this;
		}
		object IEnumerator.Current {
			get {
				// Each read builds a new wrapper over the same row.
				return new VNDataRow((DataRow)_enumerator.Current);
			}
		}
		bool IEnumerator.MoveNext() {
			bool returnVal = false;
			if (_enumerator != null) {
				returnVal = _enumerator.MoveNext();
			}
			return returnVal;
		}
		void IEnumerator.Reset() {
			if (_enumerator != null) {
				_enumerator.Reset();
			}
		}
	}
}
