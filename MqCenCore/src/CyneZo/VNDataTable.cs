/*
 * Wraps an ADO.NET DataTable for three tasks: comparing its rows with another table or with ADO
 * XML files, serialising the table to an ADODB recordset or an ADO XML file, and converting it to
 * a JSON-ready list. During comparison, rows found unchanged in the other data are deleted from
 * the wrapped table, changed rows are counted, and IDs of rows missing from the other data are
 * collected in a TableComparisonResults. Every comparison path ends with AcceptChanges, so deleted
 * rows leave the table before the next comparison. SearchRowsInFiles relies on this when it checks
 * one file after another. Most errors are logged and swallowed, leaving partial results or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MqUtilsNET;
using ADODB;


namespace CyneZo
{
    public class VNDataTable
   {
        public DataTable Table;

        public VNDataTable(System.Data.DataTable table)
        {
            Table = table;

        }

        public VNDataRow GetRow(string uniqueField, string uniqueValue)
        {
            VNDataRow row = null;

            // Builds a Select filter from the bracketed column name and the quoted value, and
            // keeps only the first match when several rows share the value.
            DataRow[] rows = Table.Select(MqCenUtils.BracketString(uniqueField) + "=" + VNString.SurroundSingleQuote(uniqueValue));

            if (rows != null && rows.Count() > 0)
            {

                row = new VNDataRow(rows[0]);

            }

            return row;
        }

        /// <summary>
        /// Checks every row of the wrapped table against the other table using the unique field,
        /// ignoring the excluded columns.
        /// </summary>
        public void CompareAndRemoveUnchanged(System.Data.DataTable compareToTable, string uniqueField, string[] excludeColumns, out TableComparisonResults comparisonResults)
        {
            comparisonResults = new TableComparisonResults();

            int rowCount = 0;

            try
            {
                rowCount = Table.Rows.Count;

                // Walks from the last row down so that deleting a row cannot shift the index of a
                // row not yet visited.
                for (int i = rowCount - 1; i >= 0; i--)
                {
                    VNDataRow row = new VNDataRow(Table.Rows[i]);

                    this.CompareAndProcessRow(row, compareToTable, uniqueField, excludeColumns,
                                              ref comparisonResults);

                }

                // Commits the deletions so unchanged rows are physically removed from Table.Rows.
                Table.AcceptChanges();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }


        /// <summary>
        /// Compares only the listed IDs that have a row in this table. A null or empty list leaves
        /// the table untouched without AcceptChanges, and IDs with no row here are skipped silently
        /// rather than counted as not found.
        /// </summary>
        public void CompareAndRemoveUnchanged(System.Data.DataTable compareToTable, List<string> rowIDsToCompare, string uniqueField, string[] excludeColumns, out TableComparisonResults comparisonResults)
        {
            comparisonResults = new TableComparisonResults();

            try
            {

            if (rowIDsToCompare != null)
            {

                if (rowIDsToCompare.Count > 0)
                {

                    foreach (string id in rowIDsToCompare)
                    {
                        if (!String.IsNullOrEmpty(id))
                        {

                            VNDataRow row = this.GetRow(uniqueField, id);

                            if (row != null)
                            {
                                MqEventLog.LogInformation ("Rows only, checking specific rows, found:" + id);
                                this.CompareAndProcessRow(row, compareToTable, uniqueField, excludeColumns,
                                                          ref comparisonResults);
                            }
                        }

                    }


                    Table.AcceptChanges();
                }
            }
                }
                catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
        }

        private void CompareAndProcessRow(VNDataRow row, System.Data.DataTable compareToTable, string uniqueField, string[] excludeColumns, ref TableComparisonResults comparisonResults)
        {
            try
            {
                if (row != null)
                {
                    // Same deletes the row, Different adds one to ChangedCount, and NotFound
                    // records the row's unique value; any other result is ignored.
                    ComparisonResults res = row.IsChangedInTable(compareToTable, uniqueField, excludeColumns);
                    switch (res)
                    {
                        case ComparisonResults.Same:
                            row.DataRow.Delete();
                            break;
                        case ComparisonResults.Different:
                            comparisonResults.ChangedCount++;
                            break;

                        case ComparisonResults.NotFound:
                            comparisonResults.IDsNotFound.Add(row.Get(uniqueField));

                            break;

                        default:
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Loads the first table of an ADO XML file and compares against it; a missing, empty-named
        /// or unreadable file leaves every listed ID not found and no rows removed.
        /// </summary>
        public void CompareAndRemoveUnchanged(string fileToCompareTo, System.Collections.Generic.List<string> rowIDsToCompare, string uniqueField, string[] excludeColumns, out TableComparisonResults comparisonResults)
        {
            comparisonResults = new TableComparisonResults();
            // A null list is treated as empty so AddRange does not throw.
            comparisonResults.IDsNotFound.AddRange(rowIDsToCompare ?? new List<string>());
           
            MqEventLog.LogInformation("VNDataTable.CompareAndRemoveUnchanged File, Checking in the data of file:" + fileToCompareTo);


            if (!String.IsNullOrEmpty(fileToCompareTo) && System.IO.File.Exists(fileToCompareTo))
            {
                DataSet setToCompareTo = MqUtilsNET.XML.XMLADOFileToDataSet(fileToCompareTo);
                if (setToCompareTo != null)
                {
                    // On a successful load the out result is replaced by the inner call's new
                    // object, so the pre-filled list is discarded. Only IDs that have a row here
                    // but are absent from the file's first table remain listed as not found.
                    this.CompareAndRemoveUnchanged(setToCompareTo.Tables[0], rowIDsToCompare, uniqueField, excludeColumns, out comparisonResults);

                }
            }



        }

        /// <summary>
        /// Each file is compared with the full ID list. ChangedCount is summed across files, but
        /// IDsNotFound is replaced by each file's list. Rows removed as unchanged by an earlier
        /// file are no longer found by GetRow, so later files only see the rows still left. The
        /// search stops at the first file whose list comes back empty. rowIDsToSearch and the
        /// results object must not be null.
        /// </summary>
        public void SearchRowsInFiles(string[] filesToSearchIn, List<string> rowIDsToSearch, string uniqueField, string[] excludeColumns, ref TableComparisonResults comparisonResultsOfSearches)
        {
            if (rowIDsToSearch.Count > 0)
            {
                foreach (string file in filesToSearchIn)
                {
                    if (!String.IsNullOrEmpty(file))
                    {
                        TableComparisonResults tmpComparisonResults;
                        CompareAndRemoveUnchanged(file, rowIDsToSearch, uniqueField, excludeColumns, out tmpComparisonResults);

                        comparisonResultsOfSearches.ChangedCount += tmpComparisonResults.ChangedCount;
                        comparisonResultsOfSearches.IDsNotFound = tmpComparisonResults.IDsNotFound;
                        if (tmpComparisonResults.IDsNotFound.Count == 0)
                        {
                            MqEventLog.LogInformation("VNDataTable.SearchRowsInFiles, \nExiting search after file: " + file + " because all the rows were found ");
                            return;
                        }
                    }

                }
            }

        }

        public Recordset ConvertToRecordset()
        {

            return this.ConvertToRecordset(null, null, "", "");
        }
        /// <summary>
        /// Returns null when the table is null or has no rows. A row that fails while being copied
        /// is logged and the loop moves on to the next row.
        /// </summary>
        public Recordset ConvertToRecordset(string[] additionalFields, string[] mergeToSID, string tSIDFieldName, string tSIDFieldsDelimiter)
        {
            ADODB.Recordset recordset = null;

            try
            {

                if (this.Table != null && this.Table.Rows.Count > 0)
                {
                    recordset = CreateRSToSave(this.Table.Columns, additionalFields);

                    foreach (DataRow oRow in Table.Rows)
                    {
                        try
                        {

                            recordset.AddNew(Type.Missing, Type.Missing);

                            if (mergeToSID != null)
                            {
                                string tSID = "";
                                // The delimiter is added only when something has already been
                                // collected, so empty leading values leave no separator. With "|",
                                // values A, "", B give "A||B", while "", B gives "B".
                                foreach (string s in mergeToSID)
                                {
                                    if (!String.IsNullOrEmpty(tSID))
                                    {
                                        tSID += tSIDFieldsDelimiter;
                                    }
                                    bool bExists;
                                    tSID += VNDataRow.Get(oRow, s, out bExists);

                                }

                                // The merged value is written back into the source DataRow, so
                                // tSIDFieldName must be a column of the table and its original
                                // value is overwritten.
                                oRow[tSIDFieldName] = tSID;
                            }

                            DataRowToRecord(oRow, recordset);

                            recordset.Update();
                        }
                        catch (Exception ex)
                        {
                            MqEventLog.LogError(ex);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("VNDataTable.ConvertToRecordset, Empty table ");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }


            return recordset;
        }


        private void DataRowToRecord(DataRow row, Recordset recordset)
        {
            try
            {
                foreach (DataColumn col in row.Table.Columns)
                {
                    // Copies only columns that also exist as recordset fields.
                    if (MqCenUtils.FieldExistsInRec(recordset, col.ColumnName))
                    {

                        this.SetRecordField(row, recordset, col.ColumnName);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        private void SetRecordField(DataRow row, Recordset recordset, string columnName)
        {
            try
            {
                switch (row[columnName].GetType().ToString())
                {
                    default:
                        recordset.Fields[columnName].Value = MqCenUtils.IfNull(row[columnName]);
                        break;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("SetRecordField, error setting field [" + columnName + "], Value is:" + MqCenUtils.IfNull(row[columnName]));
                MqEventLog.LogError(ex);

            }
        }

        private ADODB.Recordset CreateRSToSave(DataColumnCollection columns, string[] additionalFields)
        {
            // Builds a disconnected, client-side, optimistically locked recordset; fields must be
            // appended before Open, because ADO does not allow adding fields to an open recordset.
            ADODB.Recordset oRS = new RecordsetClass();
            //Set OpenOptOption
            oRS.ActiveConnection = null;
            //Set CursorLocation
            oRS.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
            //Set CursorType 
            oRS.CursorType = ADODB.CursorTypeEnum.adOpenDynamic;
            //Set Cursor's Lock type to Optimistic to use updateBath etc...
            oRS.LockType = LockTypeEnum.adLockOptimistic;

            this.CreateFieldsInRS(oRS, columns, additionalFields);

            unchecked
            {
                // With no source or connection, the -1 values leave cursor type, lock type and
                // options unspecified, so the settings made above apply.
                oRS.Open(Type.Missing, Type.Missing, (ADODB.CursorTypeEnum)(-1),
                         (ADODB.LockTypeEnum)(-1), -1);
            }


            return oRS;

        }

        private void CreateFieldsInRS(Recordset recordset, DataColumnCollection columns, string[] additionalFields)
        {
            if (additionalFields != null)
            {
                foreach (string additionalField in additionalFields)
                {
                    // Extra fields come first and every field, extra or from a column, is a wide
                    // string of up to 500 characters, so values are stored as text whatever their
                    // column type.
                    recordset.Fields.Append(additionalField, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified,
                                            System.Type.Missing);


                }
            }

            foreach (DataColumn dataColumn in columns)
            {

                recordset.Fields.Append(dataColumn.ColumnName, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified,
                                        System.Type.Missing);
            }

        }


        public void SaveToADOXML(string filePath)
        {
            ADODB.Recordset rec = ConvertToRecordset();
           MqUtilsNET.XML.RecordsetToADOXML(rec, filePath);
        }

        public void SaveToADOXML(string filePath, string[] mergeToSID, string tSIDFieldName, string tSIDFieldsDelimiter)
        {
            ADODB.Recordset rec = ConvertToRecordset(null, mergeToSID, tSIDFieldName, tSIDFieldsDelimiter);
            MqUtilsNET.XML.RecordsetToADOXML(rec, filePath);
        }

        /// <summary>
        /// Return a result object that can be converted to json using JavaScriptSterializer.
        /// Returned object is List&lt;Dictionary&lt;string, object&gt;&gt; With columns as keys
        /// and rows being each item in the parent list.
        /// </summary>
        /// <param name="maxRows"></param>
        /// <returns></returns>
        public object ToJSON(int maxRows)
        {

            object result = null;

            try
            {
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Dictionary<string, object> rowValues;
                int rowCount = 0;
                foreach (DataRow oRow in Table.Rows)
                {
                    // A maxRows of zero or less gives an empty list; for example maxRows 2 over 5
                    // rows gives two dictionaries.
                    if (rowCount >= maxRows)
                    {
                        break;

                    }

                    rowValues = new Dictionary<string, object>();
                    foreach (DataColumn oCol in Table.Columns)
                    {
                        rowValues.Add(oCol.ColumnName, oRow[oCol]);
                    }

                    rows.Add(rowValues);
                    rowCount++;

                }

                result = rows;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }

            // Null only when an exception was caught; an empty table gives an empty list.
            return result;


        }

        /// <summary>
        /// A null table is ignored; each row is trimmed through VNDataRow.TrimAllValues.
        /// </summary>
        public static void TrimAllValues(DataTable table)
        {
            try
            {
                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        VNDataRow.TrimAllValues(row);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }
    }

}
