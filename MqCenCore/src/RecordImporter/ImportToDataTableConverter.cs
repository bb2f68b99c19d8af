using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// This class converts the records added to the tryimport queue to a System.Data.DataTable object, 
    /// so that it will be easier to process
    /// </summary>
    public class ImportToDataTableConverter
    {
        private DataTable _dataTable;
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>
        /// When true, properties will be inspected within custom objects in the properties initially obtained.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels = false;

        public ImportToDataTableConverter(IImportRecordConverter converter)
        {
            _dataTable = new DataTable();
            bool convertPropertiesInLowerLevels = false;
            if (converter != null)
            {
                CustomConverter = converter;
                convertPropertiesInLowerLevels = CustomConverter.ConvertPropertiesInLowerLevels;
            }
            ConvertPropertiesInLowerLevels = convertPropertiesInLowerLevels;
        }

        /// <summary>
        /// Creates a data table based on an IList (T sourceCollectionObjects) and adds a row for each value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceCollectionObjects"></param>
        /// <returns></returns>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
        {
            try
            {
                // Zero or a negative value means no item limit.
                int maximumItems = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);

                AddMappedFieldsFromConverter(impRule);
                PropertyInfo[] props;

                // Columns come from the runtime type of the first element only. An empty list
                // throws here, and the error is caught below, so an empty table is returned.
                props = sourceCollectionObjects[0].GetType().GetProperties();

                //Get info of the available properties and generate a structure for the data table that has a column for each property found
                props = CreateDataTableStructure(_dataTable, props,"");

                int recordNumber = 1;

                foreach (T result in sourceCollectionObjects)
                {
                    // Serializing every object is costly, so it is done only at the most verbose
                    // log level.
                    if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.All)
                    {
                        string jsonMessage = VNString.JSON_Serialize(result);
                        MqEventLog.LogInformation("Converting source object:\n" + jsonMessage + "\nto a data row.",
                            MqEventLog.EventLogLevel.Detailed);
                    }

                    //Create one row on the data table for each source object
                    if (CustomConverter == null || CustomConverter.ValidateAddDataRow(result) == true)
                    {
                        DataRow dr = _dataTable.NewRow();
                        DataRow_LoadPropertyValues(dr, props, result,"");

                        MqEventLog.LogInformation("Converted source object " + recordNumber + " to a data row.",
                            MqEventLog.EventLogLevel.Detailed);

                        _dataTable.Rows.Add(dr);

                        recordNumber++;
                    }

                    // recordNumber starts at 1 and is incremented after each added row, so it
                    // passes maximumItems once that many rows are added.
                    if(recordNumber > maximumItems && maximumItems > 0)
                    {
                        MqEventLog.LogInformation("Exiting the import because there's a limit of " + maximumItems, MqEventLog.EventLogLevel.Basic);
                        break;
                    }
                }

                // Converter-specific value conversion runs only after every row exists, so it sees
                // the complete table.
                ConvertDataRows(_dataTable, impRule);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            // Any exception returns whatever rows were added before it. The table is a field, so
            // calling Convert again appends to the same table.
            return _dataTable;
        }

        /// <summary>
        /// Returns a value that determines if the value is a simple value, a collection, dataTime, etc.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Enums.PropertyValueType GetValueType(object value)
        {
            // value must not be null; callers check for null before calling this.
            Type t = value.GetType();
            // The collection check comes first because a string or other value could otherwise
            // match a later branch.
            if (ObjectPropertiesCollection.IsList(value) == true)
            {
                return Enums.PropertyValueType.CollectionType;
            }
            if (value.GetType() == typeof(DateTime))
            {
                return Enums.PropertyValueType.DateTimeType;
            }
            if (value.GetType() == typeof(int))
            {
                return Enums.PropertyValueType.IntegerType;
            }
            if (value.GetType() == typeof(string))
            {
                return Enums.PropertyValueType.StringType;
            }

            return Enums.PropertyValueType.Unknown;
        }


        /// <summary>
        /// It loops reflecting over the properties of a UserAccount in DarwinBox and attributes the value to the DataRow that is given
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="row"></param>
        /// <param name="propertyNames"></param>
        /// <param name="sourceObj"></param>
        private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName)
        {
            foreach (PropertyInfo propInfo in props)
            {
                bool valueConvertedCustomly = false;
                if(CustomConverter != null)
                {
                    // When the custom converter handles a property, the default conversion and any
                    // recursion into that property are skipped.
                    valueConvertedCustomly = CustomConverter.ConvertSourceValueToDataRowColumn<T>(row,  propInfo, sourceObj);
                }
                if (valueConvertedCustomly == false)
                {
                    // Nested properties are flattened into dotted column names such as
                    // "Address.City", matching the names CreateDataTableStructure created.
                    if (IsFlattened(propInfo))
                    {
                        PropertyInfo[] newProps = propInfo.PropertyType.GetProperties();
                        if (newProps != null)
                        {
                            string nameOfParent = propInfo.Name;
                            if (parentName != "")
                            {
                                nameOfParent = parentName + "." + nameOfParent;
                            }
                            // The top-level source object is passed down; GetPropValue is expected
                            // to resolve the dotted path from that root.
                            DataRow_LoadPropertyValues(row, newProps, sourceObj,nameOfParent);
                        }
                    }
                    else
                    {
                        //Convert to string the value of the property received, and attribute that value to a cell whose column name is the same as the property
                        string propName = propInfo.Name;

                        MqEventLog.LogInformation("Converting property " + propName + " normally.",MqEventLog.EventLogLevel.Detailed,"DataRow_LoadPropertyValues");

                        if (parentName != "")
                        {
                            propName = parentName + "." + propName;
                        }
                        
                        if (FieldExists(row, propName) == true)
                        {
                            object value = ObjectPropertiesCollection.GetPropValue(propName,sourceObj);
                            if (value != null)
                            {
                                switch (GetValueType(value))
                                {
                                    case Enums.PropertyValueType.CollectionType:
                                        // Only the first element of a collection is stored, since
                                        // each cell holds one value.
                                        row[propName] = ObjectPropertiesCollection.FirstInCollection(sourceObj, propInfo, value);
                                        break;
                                    case Enums.PropertyValueType.DateTimeType:
                                        // Dates are stored as short-date text in the current
                                        // culture, and the time part is dropped.
                                        row[propName] = ((DateTime)value).ToShortDateString();
                                        break;
                                    case Enums.PropertyValueType.IntegerType:
                                        row[propName] = ((int)value);
                                        break;
                                    case Enums.PropertyValueType.StringType:
                                        row[propName] = value.ToString();
                                        break;
                                    case Enums.PropertyValueType.Unknown:
                                        // Other simple values (bool, long, decimal, double) are
                                        // stored as invariant text.
                                        if (value is IConvertible)
                                        {
                                            row[propName] = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                                            break;
                                        }
                                        MqEventLog.LogInformation(propName + " is type unknown.", MqEventLog.EventLogLevel.Error, "DataRow_LoadPropertyValues");
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if(FieldExists(row,propName) == true)
                            {
                                row[propName] = string.Empty;
                            }

                            MqEventLog.LogInformation("Property " + propName +  " converted to: " + VNDataRow.Get(row, propName),MqEventLog.EventLogLevel.Detailed,"DataRow_LoadPropertyValues");
                        }
                        else
                        {
                            MqEventLog.LogInformation(propName + " does not exist in the data table.", 
                                MqEventLog.EventLogLevel.Detailed, "DataRow_LoadPropertyValues");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a field exists in the row
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private bool FieldExists(DataRow row, string fieldName)
        {
            bool exists = false;

            try
            {
                // DataColumnCollection.Contains matches names without regard to case.
                if (row.Table.Columns.Contains(fieldName) == true)
                {
                    exists = true;
                }
            }
            catch (Exception ex)
            {
                exists = false;
            }

            return exists;
        }

        /// <summary>
        /// Generates the structure of the data table based on the properties in the user account of 
        /// the source's API (note that this account will the account of the contributor).
        /// </summary>
        /// <param name="dataTable"></param>
        /// <returns></returns>
        private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {
            if (props != null)
            {
                MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ",MqEventLog.EventLogLevel.Detailed,"CreateDataTableStructure");

                List<PropertyInfo> readProps = new List<PropertyInfo>();

                DataColumn col;
                //Always add a unique ID that is guaranteed to be unique for the source (e.g. DarwinBox employees have a Tenant ID and a employee ID)
                //Set DataColumns
                col = new DataColumn("tSID");
                col.DataType = typeof(System.String);

                //Only add the properties that exist in the user account (given by the contributor, not BRAVOVIO)
                if (dataTable.Columns.Contains(col.ColumnName) == false)
                {
                    dataTable.Columns.Add(col);
                }

                foreach (PropertyInfo propInfo in props)
                {
                    MqEventLog.LogInformation("Processing property: " + propInfo.Name + ", Type: " + propInfo.PropertyType.ToString(),
                        MqEventLog.EventLogLevel.Detailed, "CreateDataTableStructure");

                    if (IsFlattened(propInfo))
                    {
                        PropertyInfo[] newProps = propInfo.PropertyType.GetProperties();
                        // A type with no public properties gets no column at all when flattening
                        // is enabled.
                        if(newProps != null && newProps.Length > 0)
                        {
                            string nameOfParent = propInfo.Name;
                            if(parentName != "")
                            {
                                nameOfParent = parentName + "." + nameOfParent;
                            }
                            // Only the columns produced by this recursive call matter here. The
                            // reassigned newProps is discarded, and the caller keeps the top-level
                            // array.
                            newProps = CreateDataTableStructure(dataTable, newProps,nameOfParent);
                        }
                    }
                    else
                    {
                        string propName = propInfo.Name;
                        if(parentName != "")
                        {
                            propName = parentName + "." + propName;
                        }
                        AddColumn(dataTable, propName);
                    }
                }

                // Columns for required mapped fields are added at every recursion level. AddColumn
                // ignores duplicates, so each is added once.
                if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    //Required mapped fields are the fields that don't exist in the source user object but need to be added from a special computation like a GET API call to find an external ID based on a name
                    foreach (MappedField fld in CustomConverter.RequiredMappedFields)
                    {
                        AddColumn(dataTable, fld.ExternalFieldName);
                    }
                }
            }

            return props;
        }

        // This method tries to same some code by grouping the part that has to cast an object to a specific type into one method
        // that can be called from many other functions changing only the types of objects to cast.
        private static bool TryCast<T>(Object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }

#pragma warning disable CS8601 // Possible null reference assignment.
            result = default; // Default is null for pointer types and zero for ValueTypes
#pragma warning restore CS8601 // Possible null reference assignment.

            return false;
        }

        /// <summary>
        /// Whether a property's own properties become columns, with lower-level conversion on.
        /// Strings, values such as dates and a property of its own class's type are treated as
        /// leaves; otherwise Length and Chars would become columns, and a date or a
        /// self-referencing class would nest without end.
        /// </summary>
        private bool IsFlattened(PropertyInfo propInfo)
        {
            return propInfo.PropertyType != typeof(string) && !propInfo.PropertyType.IsValueType && propInfo.PropertyType != propInfo.DeclaringType && ConvertPropertiesInLowerLevels;
        }

        /// <summary>
        /// Adds a column to the given datatable, using the given name and with a given datatype.
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="colName"></param>
        private static void AddColumn(DataTable dataTable, string colName)
        {
            if (dataTable.Columns.Contains(colName) == false)
            {
                DataColumn col = new DataColumn(colName);
                MqEventLog.LogInformation("Adding " + colName + " to the data table",MqEventLog.EventLogLevel.Detailed,"AddColumn");
                // Every generated column is a string column, although integer values can still be
                // assigned and are converted to text.
                col.DataType = typeof(string);
                dataTable.Columns.Add(col);
            }
        }

        /// <summary>
        /// If this import is using a IImportConverter, the actual convertion of each field in the data rows is called in this method
        /// </summary>
        /// <param name="records"></param>
        private void ConvertDataRows(DataTable records, ImportRule impRule)
        {
            try
            {
                string logMessage = "Optional conversion of values in the data rows.";
                if (records != null && CustomConverter != null)
                {
                    logMessage = logMessage + "# Rows: " + records.Rows.Count;
                    int rowCount = 1;
                    foreach (DataRow rw in records.Rows)
                    {
                        MappedDataRow convertedRow = new MappedDataRow(impRule.MappedFields, rw);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Matching ignores case. When no mapped field is found, the converter
                            // is still called with a null field.
                            MappedField fld = impRule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            if (fld == null)
                            {
                                logMessage = logMessage + "\nNo mapped field found for data column " + col.Caption;
                            }
                            CustomConverter.ConvertMappedDataRowColumn(col, convertedRow, fld);
                            // Column details are logged only for the first 10 rows to keep the log
                            // message bounded.
                            if (rowCount <= 10)
                            {
                                logMessage = logMessage + "\nProcessed column [" + col.Caption + "] of record " + rowCount;
                            }
                        }
                        rowCount++;
                    }
                }
                MqEventLog.LogInformation(logMessage,MqEventLog.EventLogLevel.Detailed,"ConvertDataRows");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// A custom converter can contain fields which should have the same names in BRAVOVIO.
        /// This method inserts fields in the list MappedFields of the current import rule that aren't in the list already but are in the converter.
        /// </summary>
        /// <param name="impRule"></param>
        private void AddMappedFieldsFromConverter(ImportRule impRule)
        {
            try
            {
                if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    foreach (MappedField mappFld in CustomConverter.RequiredMappedFields)
                    {
                        // A converter field is skipped only when both its external name (ignoring
                        // case) and its FieldID already exist in the rule. The rule's list is
                        // changed in place, so the additions last beyond this conversion.
                        if(impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower() && m.FieldID == mappFld.FieldID) == null)
                        {
                            impRule.MappedFields.Add(mappFld);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
