/*
 * Wraps one database table of choice values, whose rows are keyed by nID and hold a tName and
 * optionally an nChoiceID, together with that table's definition row in tblDtsFieldValueTables.
 * The non-default constructors fill the definition mostly through Load. CreateAndRegister instead
 * creates the table, inserts or updates its definition row and seeds default values. Lookups by
 * ID, name or custom ID query the table through the store held in _choicesDS, which Load,
 * CreateInDB or the ChoicesDataStore setter fills, so one of them must run first. Hits by ID and
 * by name are kept in an in-memory list for later calls on the same instance, while inserts,
 * updates and deletes go straight to the database through SQLStatementBuilder statements.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data;
using System.Diagnostics;

using MqUtilsNET;

namespace CyneZo
{
    public class ChoiceTable : ChoiceTableDef
    {    
        /// <summary>
        /// Stored as integers in the nType column of the definition table. Unknown (0) is what the
        /// table-name constructor passes, and RegisterInDB leaves the stored type untouched on
        /// update when ListType is 0.
        /// </summary>
        public enum Type
        {
            Unknown = 0,
            Short_Static_1Col = 1,
            Short_Dynamic_1Col = 2,
            Long_Dynamic_1Col = 3,
            Long_Dynamic_MCol = 4,
            Short_Static_MCol = 5,
            Short_Dynamic_MCol = 6
        }

        #region Fields

        /// <summary>
        /// Store the choice rows live in. The lookup methods read it directly, while the
        /// ChoicesDataStore property fills it lazily from _dsColl.
        /// </summary>
        private VNDataStore        _choicesDS = null;

        /// <summary>
        /// Column-name prefix handed to Table.FirstMatchInFields by FirstNameFromAlias, first bare
        /// and then after "Import_".
        /// </summary>
        public const string FLD_ALIAS_PREFIX   = "Alias_";
        /// <summary>
        /// One of the two table names LoadSpecial handles when no definition row exists for a
        /// field's table.
        /// </summary>
        private const string TBL_SLA           = "tblSLA";

        /// <summary>
        /// Built once by the Table property from the store and table name current at that first
        /// access.
        /// </summary>
        private DBTable _dbTable = null;        

        /// <summary>
        /// Sentinel returned by the lookup methods when no choice matches. AddChoiceToDB also
        /// refuses to write it as a dependent value.
        /// </summary>
        public const int    ID_NotFound = -5555;
        /// <summary>
        /// Sentinel ID telling AddChoiceToDB to assign the next free nID, the current maximum plus
        /// one.
        /// </summary>
        public const int    Take_Next_ID = -5554;

        #endregion

        /// <summary>
        /// Definition table with one row per choice table, keyed by tSourceTableName plus nDSType.
        /// The field constructor reads it, and RegisterInDB and RegisterDependentTable write it.
        /// </summary>
        public const string      TBL_DTS_FIELD_VALUE_TABLES = "tblDtsFieldValueTables";

        public const string      FLD_SRC_TBL_NAME = "tSourceTableName";
        public const string      FLD_DS_TYPE = "nDSType";
        /// <summary>
        /// nID and tName are also the ID and name columns of every choice table: GetChoice, GetID,
        /// the removal code and the insert code use these constants directly rather than the
        /// IDField and NameField properties.
        /// </summary>
        public const string      FLD_ID = "nID";
        public const string      FLD_NAME = "tName";
        private const string     FLD_CAPTION = "tCaption";
        private const string     FLD_CUSTOM_ORDER = "fChoiceOrder";
        private const string     FLD_EDITABLE = "fEditable";
        private const string     FLD_FILTER_CONTEXT = "fFilterContext";
        private const string     FLD_FILTER_PROJECT = "nFilterProject";
        /// <summary>
        /// nType and nLayout are optional columns: RegisterInDB writes them only when the
        /// definition table has them.
        /// </summary>
        public const string      FLD_TYPE = "nType";
        public const string      FLD_LAYOUT_ID = "nLayout";
        /// <summary>
        /// Written only by RegisterDependentTable, and only onto an already existing definition
        /// row.
        /// </summary>
        public const string FLD_DEPENDENT_TABLE = "tDependentTable";

        private int _layout = 0;

        /// <summary>
        /// Collection the stores are picked from by DSType. The constructors that take a collection
        /// set it, the Field constructor only when the field names a choice table, and so does
        /// CreateAndRegister. Load, SetListType and RegisterDependentTable need it.
        /// </summary>
        private VNDataStoreCollection _dsColl = null;

        /// <summary>
        /// On first read, resolves the store from _dsColl by DSType and keeps it. If _dsColl is
        /// missing, it logs a warning and returns null, and each later read tries again.
        /// </summary>
        public VNDataStore ChoicesDataStore
        {
            get
            {
                if (_choicesDS == null)
                {
                    if (_dsColl != null)
                        _choicesDS = _dsColl.Get((int)DSType);
                    else
                        MqEventLog.LogWarning("ChoiceTable.ChoicesDataStore - _dsColl is null");                        
                }

                return _choicesDS;
            }
            set { _choicesDS = value; }
        }

        //Constructors

        #region Constructors

        //Cached values:
        private List<ChoiceValue> _choiceValues = new List<ChoiceValue>();
        
        public ChoiceTable() : base() { }

        /// <summary>
        /// Copies the definition through Load, passing layout 0 rather than anything from tblDef.
        /// Exceptions are logged, not thrown, so the object comes back with whatever had been set
        /// before the failure.
        /// </summary>
        public ChoiceTable(ChoiceTableDef tblDef, VNDataStoreCollection dsColl) 
        {
            try
            {
                _dsColl = dsColl;

                Load(tblDef.SourceTableName, tblDef.DSType, tblDef.FilterContext, 
                    tblDef.FilterProject, tblDef.CustomOrder, tblDef.ListType, 0);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
        }

        /// <summary>
        /// Defaults for a table known only by name: no context filter, project filter -1, no custom
        /// order and type Unknown.
        /// </summary>
        public ChoiceTable(string tableName, VNDataStore.DataStoreType dsType, VNDataStoreCollection dsColl) 
        {
            try
            {
                _dsColl = dsColl;
                Load(tableName, dsType, false, -1, false, Type.Unknown, 0);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the definition for a field's choice table. Nothing is loaded, and _dsColl stays
        /// unset, unless the field names a table and a data store type above 0.
        /// </summary>
        public ChoiceTable(Field fld, VNDataStoreCollection dsColl)
        {
            try
            {
                if (!String.IsNullOrEmpty(fld.ChoiceTable) && fld.ChoiceTable_DSType > 0)
                {
                    DataSet ds;
                    bool loadedFromTablesOfTables = false;
                    
                    _dsColl = dsColl;
                    // Set before any definition is found so the store is known even if loading
                    // fails. Load replaces it when it runs.
                    ChoicesDataStore = dsColl.Get((int)fld.ChoiceTable_DSType);

                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.SelectAll(TBL_DTS_FIELD_VALUE_TABLES);
                    st.AddEqualCondition(FLD_SRC_TBL_NAME, fld.ChoiceTable);
                    st.AddEqualCondition(FLD_DS_TYPE, (int)fld.ChoiceTable_DSType);
                    
                    // Definitions for cenUsers tables are looked up only in the cenUsers store.
                    // Any other type is tried in the cenDef store first and then in cenUsers.
                    if (fld.ChoiceTable_DSType != VNDataStore.DataStoreType.cenUsers)
                    {
                        ds = dsColl.Get(VNDataStore.DataStoreType.cenDef).ExecuteQuery(st);
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            LoadFromDataRow(ds.Tables[0].Rows[0]);
                            loadedFromTablesOfTables = true;
                        }
                    }

                    if (!loadedFromTablesOfTables)
                    {
                        // When neither store has a definition row, the two hard-coded tables in
                        // LoadSpecial are tried before the failure is logged with the SQL and both
                        // database names.
                        ds = dsColl.Get(VNDataStore.DataStoreType.cenUsers).ExecuteQuery(st);
                        if (ds.Tables[0].Rows.Count > 0)
                            LoadFromDataRow(ds.Tables[0].Rows[0]);
                        else
                            if (!LoadSpecial(fld))
                                MqEventLog.LogInformation("ChoiceTable not loaded with SQL " + st.ToString() + " in " + dsColl.Get(VNDataStore.DataStoreType.cenDef).DatabaseName +
                                    " or " + dsColl.Get(VNDataStore.DataStoreType.cenUsers).DatabaseName);
                    }                   

                    // Load resets IDField, NameField and Where to their defaults, so the field's
                    // own overrides must be applied after it. Empty overrides keep the defaults.
                    if (SourceTableName != "")
                    {
                        if (fld.ChoiceTable_IDField != "")
                            IDField = fld.ChoiceTable_IDField;

                        if (fld.ChoiceTable_NameField != "")
                            NameField = fld.ChoiceTable_NameField;

                        if (fld.ChoiceTable_Where != "")
                            Where = fld.ChoiceTable_Where;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// IDField is the column the alias search returns, and NameField is the column GetChoices
        /// sorts by. Load sets them to nID and tName.
        /// </summary>
        public string IDField { get; set; }
        public string NameField { get; set; }
        /// <summary>
        /// Reset to empty by Load; the Field constructor may then set it from the field's
        /// ChoiceTable_Where.
        /// </summary>
        public string Where { get; set; }
        /// <summary>
        /// Written to nLayout by RegisterInDB, but only a positive value is written when an
        /// existing row is updated.
        /// </summary>
        public int Layout { get; set; }
    

        #endregion

        /// <summary>
        /// Maps one tblDtsFieldValueTables row onto Load, reading nullable columns through the
        /// MqCenUtils and VNDataRow helpers. Errors are logged, not thrown.
        /// </summary>
        internal void LoadFromDataRow(DataRow row)
        {
            try
            {
                Load(MqCenUtils.IfNull(row[FLD_SRC_TBL_NAME]), (VNDataStore.DataStoreType)MqCenUtils.IfNullL(row[FLD_DS_TYPE]),
                        VNDataRow.GetB(row,FLD_FILTER_CONTEXT), VNDataRow.GetL(row,FLD_FILTER_PROJECT), VNDataRow.GetB(row, FLD_CUSTOM_ORDER), 
                        (ChoiceTable.Type)VNDataRow.GetL(row, FLD_TYPE), VNDataRow.GetL(row,FLD_LAYOUT_ID)); 
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
        }

        /// <summary>
        /// Fallback definitions for two tables that may lack a definition row: tblDtsFields loads
        /// as Long_Dynamic_MCol and the SLA table as Short_Dynamic_1Col, both with project filter
        /// 0. Returns true if either name matched.
        /// </summary>
        internal bool LoadSpecial(Field fld)
        {
            bool loaded = false;
            if (fld.ChoiceTable == "tblDtsFields")
            {
                Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Long_Dynamic_MCol, 0);
                loaded = true;
            }
            
            if(fld.ChoiceTable == TBL_SLA)
            {
                Load(fld.ChoiceTable, fld.ChoiceTable_DSType, false, 0, false, Type.Short_Dynamic_1Col, 0);
                loaded = true;
            }
            return loaded;
        }

        /// <summary>
        /// Setter used by the constructors, LoadFromDataRow and LoadSpecial. It resets every
        /// definition property, including the ID and name columns and Where, then resolves the
        /// choices store from _dsColl, which must already be set; otherwise the failure is only
        /// logged.
        /// </summary>
        internal void Load(string sourceTableName, VNDataStore.DataStoreType dsType, bool filterContext, int filterProject, bool customOrder, Type type, int layout)
        {
            try
            {
                SourceTableName = sourceTableName;
                DSType = dsType;
                IDField = FLD_ID;
                NameField = FLD_NAME;
                Where = "";
                FilterContext = filterContext;
                FilterProject = filterProject;
                CustomOrder = customOrder;
                ListType = type;
                Layout = layout;

                _choicesDS = _dsColl.Get((int)DSType);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the cached or queried choice's name, or an empty string when no row has that ID.
        /// </summary>
        public string GetName(int valueID)
        {
            string name = "";

            ChoiceValue choice = GetChoice(valueID);
            if(choice != null)
                name = choice.Name;

            return name;                
        }

        /// <summary>
        /// Looks in the per-instance cache first. On a miss it selects the row whose nID equals
        /// valueID and caches it if found. Misses are not cached, so an absent ID queries the
        /// database on every call.
        /// </summary>
        public ChoiceValue GetChoice(int valueID) 
        {
            ChoiceValue choice = null;

            if (!_choiceValues.Exists(c => c.ID == valueID))
            {
                ChoiceValue newChoice = null;

                SQLStatementBuilder st = new SQLStatementBuilder();
                st.SelectAll(SourceTableName);
                st.AddEqualCondition(FLD_ID, valueID);

                VNDataRow row = _choicesDS.GetRow(st.GetSQL());
                if (row != null)
                {
                    newChoice = new ChoiceValue();
                    newChoice.Load(row);
                    _choiceValues.Add(newChoice);
                }
               
                choice = newChoice;
                                                        
            }
            else
                choice = _choiceValues.First(c => c.ID == valueID);

            return choice;
        }
        
        /// <summary>
        /// A choice whose name is empty counts as missing, because existence is judged from
        /// GetName's result.
        /// </summary>
        public bool ValueExists(int choiceID)
        {
            string name = GetName(choiceID);
            return (name != "");
        }

        /// <summary>
        /// Null or empty input counts as valid, with valueIsID false. Integer text is tried as an
        /// ID first; for example, "12" gives valid and valueIsID true when ID 12 exists.
        /// </summary>
        public bool IsValidValue(object valIDorName, out bool valueIsID)
        {
            bool valid = true;
            valueIsID = false;

            if(!MqCenUtils.IsNullOrEmpty(valIDorName))
            {
                string valueText = MqCenUtils.IfNull(valIDorName);
                int choiceID;

                if (int.TryParse(valueText, out choiceID))
                {
                    if (!ValueExists(choiceID))
                        valid = false;
                    else
                        valueIsID = true;
                }
                else
                    valid = false;

                // Reached for text that is not a number and for a number that is not an ID: a
                // value with that name is accepted, with valueIsID left false.
                if (!valid)
                {
                    if (!ValueExists(valueText))
                        valid = false;
                    else
                        valid = true;
                }
            }
            return valid;
        }

        /// <summary>
        /// True unless GetID returns ID_NotFound for the name.
        /// </summary>
        public bool ValueExists(string choiceName)
        {
            int id = GetID(choiceName);
            return !(id == ChoiceTable.ID_NotFound);
        }

        /// <summary>
        /// Resolves a name through GetChoice and returns its ID. It returns ID_NotFound for an
        /// unknown, null or blank name, and also after an exception, which is logged with a stack
        /// trace and the table and database names.
        /// </summary>
        public int GetID(string sChoiceName)
        {
            int result = ID_NotFound;

            try
            {
                ChoiceValue choice = GetChoice(sChoiceName);
                if (choice != null)
                    result = choice.ID;                
            }
            catch (Exception ex)
            {
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
                MqEventLog.LogError("ChoiceTable.GetID, choice: " + sChoiceName +  ", Table: " + SourceTableName +
                    ", DB:" + _choicesDS.DatabaseFullName + "\nStack:" + stackTrace);

                MqEventLog.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// A stored dependent value of 0 is reported as ID_NotFound, the same as an unknown ID.
        /// </summary>
        public int GetDependentValueID(int valueID)
        {
            int result = ID_NotFound;
            ChoiceValue choice = GetChoice(valueID);

            if(choice != null && choice.DependentValue != 0)            
                result = choice.DependentValue;

            return result;
        }

        /// <summary>
        /// Unlike the ID overload, a found choice's dependent value is returned as is, even when 0;
        /// only an unknown or blank name gives ID_NotFound. Each call logs the result.
        /// </summary>
        public int GetDependentValueID(string name)
        {
            int result = ID_NotFound;
            ChoiceValue choice = GetChoice(name);

            if (choice != null)            
                result = choice.DependentValue;

            MqEventLog.LogInformation("Value Name:" + name + ", found dependent value:" + result + ", for choice table: " + Caption);

            return result;
        }

        /// <summary>
        /// Reads one column of the row whose tName equals nameToMatch. The column name goes into
        /// the SQL only after Table.FieldExists confirms the table has it. Blank inputs or an
        /// unknown column return ID_NotFound without a query.
        /// </summary>
        public int GetAnyValueFromName(string nameToMatch, string getTheValueFromFieldName)
        {
            int result = ID_NotFound;

            if(!string.IsNullOrWhiteSpace(nameToMatch) && !string.IsNullOrWhiteSpace(getTheValueFromFieldName))
            {
                if(Table.FieldExists(getTheValueFromFieldName))
                {
                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.Select(getTheValueFromFieldName, SourceTableName);
                    st.AddEqualCondition(FLD_NAME, nameToMatch);

                    result = _choicesDS.Execute_GetID(st.GetSQL());
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts each name that GetChoice cannot find, with the next free ID. For names already
        /// present, timeStampUpdates makes the existing choice set its import time stamp instead.
        /// </summary>
        public void AddChoicesToDB(IEnumerable<string> newChoiceNames, bool timeStampUpdates = false)
        {
            foreach (string newChoiceName in newChoiceNames)
            {
                ChoiceValue existingChoice = GetChoice(newChoiceName);
                if (existingChoice == null)
                    AddChoiceToDB(newChoiceName);                
                else if(timeStampUpdates)
                    existingChoice.SetImportedTS(this);
            }
        }

        /// <summary>
        /// Inserts each pair with its given ID; AddChoiceToDB skips pairs whose ID already exists.
        /// </summary>
        public void AddChoicesToDB(Dictionary<int, string> newChoices)
        {
            foreach (KeyValuePair<int, string> keyValue in newChoices)
            {
                ChoiceValue choice = new ChoiceValue();
                choice.ID = keyValue.Key;
                choice.Name = keyValue.Value;
                AddChoiceToDB(choice);
            }
        }

        /// <summary>
        /// Inserts a name with an automatically assigned ID and returns that ID, read back from the
        /// object AddChoiceToDB changed. If the name already exists or no store is available, the
        /// ID is never assigned and Take_Next_ID is returned.
        /// </summary>
        public int AddChoiceToDB(string newChoiceName)
        {
            ChoiceValue newChoice = new ChoiceValue();
            newChoice.ID = Take_Next_ID;
            newChoice.Name = newChoiceName;

            AddChoiceToDB(newChoice);
            return newChoice.ID;
        }

        public bool AddChoiceToDB(ChoiceValue newChoice)
        {
            return AddChoiceToDB(newChoice,null);
        }

        /// <summary>
        /// Inserts newChoice unless its ID is already in the table. The name is trimmed first; a
        /// null name throws inside the try, which is logged and gives false. Otherwise it returns
        /// true whenever the store exists and no exception occurs, even when the insert is skipped.
        /// The in-memory cache is not updated.
        /// </summary>
        public bool AddChoiceToDB(ChoiceValue newChoice, SQLStatementBuilder additionalInsertFields)
        {
            bool succeeded = false;

            try
            {
                if (ChoicesDataStore == null)
                    MqEventLog.LogWarning("AddChoiceToDB " + newChoice.Name + " to " + this.SourceTableName + " - DataStore is null");
                else
                {
                    MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding a new choice record ID:" + newChoice.ID + ", Name:" + newChoice.Name + ", to table: " + SourceTableName +
                        " in db:" + ChoicesDataStore.DatabaseName);

                    newChoice.Name = newChoice.Name.Trim();   //Trim for whitespace
                    bool shouldExitBecauseRecordExists = false;

                    // An ID of Take_Next_ID or 0 means one must be picked. The row is skipped if
                    // the name is already present; otherwise the ID becomes max(nID)+1, for
                    // example 8 when the highest nID is 7.
                    if (newChoice.ID == Take_Next_ID  ||  newChoice.ID == 0)
                    {
                        if (Table.RecordExists(FLD_NAME, newChoice.Name))
                            shouldExitBecauseRecordExists = true;
                        else
                        {
                            shouldExitBecauseRecordExists = false;
                            newChoice.ID = Table.GetMax(FLD_ID) + 1;
                        }
                    }


                    //Check that the record doesn't already exist
                    if (!shouldExitBecauseRecordExists  &&  !Table.RecordExists(newChoice.ID, FLD_ID))
                    {
                        // A builder passed by the caller can carry extra insert fields; the ID and
                        // name columns are added to it after Start_Insert.
                        SQLStatementBuilder st;
                        if (additionalInsertFields == null)
                            st = new SQLStatementBuilder();
                        else
                            st = additionalInsertFields;

                        st.Start_Insert(SourceTableName);
                        st.AddInsertField(FLD_ID, newChoice.ID);
                        st.AddInsertField(FLD_NAME, newChoice.Name);

                        // nChoiceID, the custom ordering column, is filled only if the table has
                        // it. A CustomID of 0 takes max(nChoiceID)+1, so a new choice sorts last
                        // under custom order.
                        if (Table.FieldExists("nChoiceID"))
                        {
                            if(newChoice.CustomID == 0)
                                newChoice.CustomID = Table.GetMax("nChoiceID") + 1;

                            st.AddInsertField("nChoiceID", newChoice.CustomID);
                        }

                        // The dependent value is written only when it is set, meaning neither 0
                        // nor ID_NotFound, and the column exists, as added by
                        // CreateDependentValueColumnInTable.
                        if (newChoice.DependentValue != 0 && newChoice.DependentValue != ChoiceTable.ID_NotFound &&
                            Table.FieldExists("nDependentFieldID"))
                        {
                            st.AddInsertField("nDependentFieldID", newChoice.DependentValue);
                        }

                        st.FinishInsert();                        

                        ChoicesDataStore.ExecuteScalar(st);
                    }
                    else
                    {
                        MqEventLog.LogInformation("ChoiceTable.AddToDB, The choice record ID:" + newChoice.ID + 
                            " already exists in table: " + SourceTableName + ", db:" + ChoicesDataStore.DatabaseName);
                    }                    

                    succeeded = true;
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return succeeded;
        }

        /// <summary>
        /// Returns true in every case, including when no choice has that ID; the change itself is
        /// left to ChoiceValue.Update.
        /// </summary>
        public bool UpdateChoice(int choiceIDToUpdate, ChoiceValue newChoice)
        {
            ChoiceValue choiceValue = GetChoice(choiceIDToUpdate);
            if (choiceValue != null)
                choiceValue.Update(newChoice,this);

            return true;
        }

        /// <summary>
        /// The replacement carries only a name; the other properties of the new ChoiceValue keep
        /// their defaults.
        /// </summary>
        public bool UpdateChoice(int choiceIDToUpdate, string newChoiceName)
        {
            ChoiceValue choice = new ChoiceValue();
            choice.Name = newChoiceName;

            return UpdateChoice(choiceIDToUpdate, choice);
        }

        /// <summary>
        /// Deletes by name, one statement per name, each with its own error logging.
        /// </summary>
        public void RemoveChoices(string[] choiceNamesToRemove)
        {
            foreach (string choiceName in choiceNamesToRemove)
                RemoveChoice(choiceName);
        }
                
        /// <summary>
        /// Deletes every row with that nID and logs any error. Entries already in the in-memory
        /// cache stay there, so GetChoice on this instance can still return them.
        /// </summary>
        public void RemoveChoice(int choiceIDToRemove)
        {
            try
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Delete(SourceTableName);
                st.AddEqualCondition(FLD_ID, choiceIDToRemove);
                ChoicesDataStore.ExecuteNonQuery(st);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Deletes every row whose tName equals the name exactly as given, with no trimming.
        /// </summary>
        public void RemoveChoice(string choiceNameToRemove)
        {
            try
            {
                SQLStatementBuilder st = new SQLStatementBuilder();
                st.Start_Delete(SourceTableName);
                st.AddEqualCondition(FLD_NAME, choiceNameToRemove);
                ChoicesDataStore.ExecuteNonQuery(st);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Writes this definition into tblDtsFieldValueTables of the given store. If no row exists
        /// for this SourceTableName and DSType, all properties are inserted; otherwise only values
        /// that are set are updated. If the definition table is missing, only a warning is logged.
        /// </summary>
        public void RegisterInDB(VNDataStore defDatastore)
        {
            try
            {
                DBTable dtsTable = new DBTable(defDatastore, TBL_DTS_FIELD_VALUE_TABLES);

                if (dtsTable.Exists())
                {
                    if (!VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES, FLD_DS_TYPE, (int)DSType, FLD_SRC_TBL_NAME, SourceTableName, defDatastore))
                    {
                        //Add to the table-tracking table tblDtsFieldValueTables
                        SQLStatementBuilder st = new SQLStatementBuilder();
                        st.Start_Insert(TBL_DTS_FIELD_VALUE_TABLES);

                        st.AddInsertField(FLD_SRC_TBL_NAME, SourceTableName);
                        st.AddInsertField(FLD_DS_TYPE, (int)DSType);

                        // The definition row's nID takes this definition's ID, and its tName
                        // repeats the table name.
                        st.AddInsertField(FLD_ID, ID);
                        st.AddInsertField(FLD_NAME, SourceTableName);
                        st.AddInsertField(FLD_CAPTION, Caption);
                        st.AddInsertField(FLD_CUSTOM_ORDER, CustomOrder);
                        st.AddInsertField(FLD_EDITABLE, Editable);
                        st.AddInsertField(FLD_FILTER_CONTEXT, FilterContext);
                        st.AddInsertField(FLD_FILTER_PROJECT, FilterProject);                        

                        if (dtsTable.FieldExists(FLD_TYPE))
                            st.AddInsertField(FLD_TYPE, (int)ListType);

                        if (dtsTable.FieldExists(FLD_LAYOUT_ID))
                            st.AddInsertField(FLD_LAYOUT_ID, Layout);

                        st.FinishInsert();

                        MqEventLog.LogInformation("ChoiceTable.AddToDB, Adding definition of choice table. SQL:" + st + " in " + defDatastore.DatabaseName);

                        defDatastore.ExecuteNonQuery(st);
                    }
                    else
                    {
                        // Only non-default values are updated: a false flag, project 0, ListType
                        // Unknown or layout 0 never overwrite the stored value, and CustomOrder
                        // and Editable are not updated at all. hasValue stops an UPDATE with no
                        // SET clause from running.
                        SQLStatementBuilder st = new SQLStatementBuilder();
                        st.Start_Update(TBL_DTS_FIELD_VALUE_TABLES);

                        bool hasValue = false;

                        if (!String.IsNullOrEmpty(SourceTableName))
                        {
                            st.AddUpdateSet(FLD_NAME, SourceTableName);
                            hasValue = true;
                        }

                        if (!String.IsNullOrEmpty(Caption))
                        {
                            st.AddUpdateSet(FLD_CAPTION, Caption);
                            hasValue = true;
                        }

                        if (FilterContext)
                        {
                            st.AddUpdateSet(FLD_FILTER_CONTEXT, FilterContext);
                            hasValue = true;
                        }

                        if (FilterProject > 0)
                        {
                            st.AddUpdateSet(FLD_FILTER_PROJECT, FilterProject);
                            hasValue = true;
                        }

                        if (ListType > 0 && dtsTable.FieldExists(FLD_TYPE))
                        {
                            st.AddUpdateSet(FLD_TYPE, (int)ListType);
                            hasValue = true;
                        }

                        if (Layout > 0 && dtsTable.FieldExists(FLD_LAYOUT_ID))
                        {
                            st.AddUpdateSet(FLD_LAYOUT_ID, Layout);
                            hasValue = true;
                        }


                        if (hasValue)
                        {
                            st.AddEqualCondition(FLD_SRC_TBL_NAME, SourceTableName);
                            st.AddEqualCondition(FLD_DS_TYPE, (int)DSType);

                            MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + st + " in " + defDatastore.DatabaseName);

                            defDatastore.ExecuteNonQuery(st);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table tblDtsFieldValueTables doesn't exist in " + defDatastore.DatabaseName +
                        " when registering " + SourceTableName + " (" + DSType + ")");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Creates the choice table, with nID as clustered primary key plus nChoiceID and tName, if
        /// the store lacks it. It then makes the given store the choices store, even when that
        /// store is null.
        /// </summary>
        public void CreateInDB(VNDataStore dsToCreateIn)
        {
            try
            {
                if (dsToCreateIn != null)
                {
                        if (!dsToCreateIn.GetTable(SourceTableName).Exists())
                        {
                            // Any ] is doubled so the bracketed identifier ends where intended,
                            // and a null name becomes empty.
                            string safeTableName = (SourceTableName ?? "").Replace("]", "]]");
                            string createSQL = "CREATE TABLE [" + safeTableName + "](" +
                                " [nID][int] NOT NULL, " +
                                " [nChoiceID] [int] NULL, " +
                                " [tName] [varchar] (255) NULL, " +
                        "CONSTRAINT [PK_" + safeTableName + "] PRIMARY KEY CLUSTERED " +
                        "( " +
                        "    [nID] ASC)" +
                        ")";

                            dsToCreateIn.ExecuteNonQuery(createSQL, 0);

                            MqEventLog.LogInformation("ChoiceTable.CreateInDB, Created a new choice table:" + SourceTableName + " in " + dsToCreateIn.DatabaseFullName);
                        }
                        else
                            MqEventLog.LogInformation("ChoiceTable.CreateInDB, The choice table:" + SourceTableName + " already exists");                    
                }

                ChoicesDataStore = dsToCreateIn; 
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads up to maxResults rows, ordered by nChoiceID under custom order and by NameField
        /// otherwise. A row repeating an ID already taken is dropped, keeping the first in sort
        /// order. The results are not added to the cache.
        /// </summary>
        public List<ChoiceValue> GetChoices(int maxResults)
        {
            List<ChoiceValue> choices = new List<ChoiceValue>();

            SQLStatementBuilder st = new SQLStatementBuilder();
            st.SelectAll(this.SourceTableName, maxResults);

                       
            if (CustomOrder)
                st.Sort("nChoiceID");
            else
                st.Sort(NameField);

                        
            DataSet ds = ChoicesDataStore.ExecuteQuery(st);

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                VNDataRow dataRow = new VNDataRow(row);

                //no duplicates
                ChoiceValue choice = new ChoiceValue();
                choice.Load(dataRow);                

                if (!choices.Exists(x => x.ID == choice.ID))
                    choices.Add(choice);
            }
            
            return choices;
        }

        public void SetListType(Type listType)
        {
            SetListType(listType, 0, 0);
        }

        /// <summary>
        /// Needs _dsColl. A layoutID above 0 also replaces Layout and sets FilterProject to
        /// layoutProjID. The definition is then written through RegisterInDB, with the choices
        /// store acting as the definitions store.
        /// </summary>
        public void SetListType(Type listType, int layoutID, int layoutProjID)
        {
            if (_dsColl != null)
            {
                ListType = listType;

                if (layoutID > 0)
                {
                    Layout = layoutID;
                    FilterProject = layoutProjID;                    
                }

                RegisterInDB(ChoicesDataStore);

            }
            else
                MqEventLog.LogWarning("ChoiceTable.SetListType _dsColl isn't set");
        }

        /// <summary>
        /// Adds one choice per member of the enum type, using the member's integer value as ID and
        /// its name with underscores turned to spaces. For example, Short_Static_1Col = 1 becomes
        /// ID 1, "Short Static 1Col". AddChoiceToDB skips existing IDs.
        /// </summary>
        public void UpdateFromEnum(System.Type type)
        {
            foreach(int val in Enum.GetValues(type))
            {                
                ChoiceValue newChoice = new ChoiceValue();
                newChoice.ID = val;
                newChoice.Name = ConvertEnumToName(type,val);
                AddChoiceToDB(newChoice);                    
            }            
        }

        /// <summary>
        /// Returns the name of the choice matched by name or alias, or an empty string. An exact
        /// tName match is returned as given. Otherwise Table.FirstMatchInFields is asked for an
        /// IDField value with the Alias_ prefix and then with Import_Alias_, where 0 or ID_NotFound
        /// means no match. If the first call yields 4 for a choice named "New York", the result is
        /// "New York" with validFoundChoiceID 4.
        /// </summary>
        public string FirstNameFromAlias(string nameOrAliasToSearch, out int validFoundChoiceID)
        {
            string successfulName = "";
            validFoundChoiceID = GetID(nameOrAliasToSearch);

            // For blank input the out value stays as GetID returned it, ID_NotFound, and the name
            // stays empty.
            if(!String.IsNullOrWhiteSpace(nameOrAliasToSearch))
            {
                if(validFoundChoiceID == ID_NotFound)   
                {
                    validFoundChoiceID = Table.FirstMatchInFields(nameOrAliasToSearch, FLD_ALIAS_PREFIX, IDField);
                    if(validFoundChoiceID == 0 || validFoundChoiceID == ID_NotFound)
                        validFoundChoiceID = Table.FirstMatchInFields(nameOrAliasToSearch, "Import_"+FLD_ALIAS_PREFIX, IDField);

                    if (validFoundChoiceID != 0 && validFoundChoiceID != ID_NotFound)
                        successfulName = GetName(validFoundChoiceID);
                }
                else
                    successfulName = nameOrAliasToSearch;
            }
            
            MqEventLog.LogInformation("Checked if the name [" + nameOrAliasToSearch + "] is an alias of a choice value.\nResult: " + successfulName);
           
            return successfulName;
        }

        /// <summary>
        /// Created on first access from the current ChoicesDataStore and SourceTableName and then
        /// reused, so both must be set before it is first read.
        /// </summary>
        public DBTable Table
        {
            get
            {
                if (_dbTable == null)
                    _dbTable = new DBTable(ChoicesDataStore, SourceTableName);

                return _dbTable;
            }
        }

        /// <summary>
        /// Picks the choice whose nChoiceID is nearest the requested one, in four steps: an exact
        /// match, a cached choice one below, the highest nChoiceID below in the database, then the
        /// lowest above. For 10, with 3, 8 and 15 stored and nothing cached, 8 is chosen; 15 is
        /// chosen only when nothing lies below 10. Returns null if no row qualifies or after a
        /// logged error.
        /// </summary>
        public ChoiceValue FindBestMatchCustomID(int customIDToSearch)
        {
            ChoiceValue choice = null;
            
            try
            {
                choice = GetFromCustomID(customIDToSearch);

                if (choice == null)
                {
                    if (_choiceValues.Exists(c => c.CustomID == customIDToSearch - 1))
                    {
                        choice = _choiceValues.First(c => c.CustomID == customIDToSearch - 1);
                        
                    }
                }

                //look in DB:
                if (choice == null)
                {                    
                    ChoiceValue newChoice = null;

                    SQLStatementBuilder st = new SQLStatementBuilder();
                    // The one-row limit combined with the descending sort yields the nearest value
                    // below the target.
                    st.SelectAll(SourceTableName, 1);                
                    st.AddLTCondition("nChoiceID", customIDToSearch);                    
                    st.Sort("nChoiceID", OrderDirection.Descending);

                    VNDataRow row = _choicesDS.GetRow(st.GetSQL());
                    if (row != null)
                    {
                        newChoice = new ChoiceValue();
                        newChoice.Load(row);                       
                    }

                    choice = newChoice;
                }

                //look in DB with different expression
                if (choice == null)
                {
                    ChoiceValue newChoice = null;

                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.SelectAll(SourceTableName, 1);
                    st.AddGTCondition("nChoiceID", customIDToSearch);                                       
                    st.Sort("nChoiceID");

                    VNDataRow row = _choicesDS.GetRow(st.GetSQL());
                    if (row != null)
                    {
                        newChoice = new ChoiceValue();
                        newChoice.Load(row);
                    }

                    choice = newChoice;
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return choice;
        }

        /// <summary>
        /// Exact nChoiceID lookup, answered from the cache when a cached choice has that CustomID.
        /// A row fetched from the database is returned but not cached.
        /// </summary>
        public ChoiceValue GetFromCustomID(int customIDToSearch)
        {
            ChoiceValue choice = null;

            try
            {
                if (!_choiceValues.Exists(c => c.CustomID == customIDToSearch))
                {
                    ChoiceValue newChoice = null;

                    SQLStatementBuilder st = new SQLStatementBuilder();
                    st.SelectAll(SourceTableName);
                    st.AddEqualCondition("nChoiceID", customIDToSearch);

                    VNDataRow row = _choicesDS.GetRow(st.GetSQL());
                    if (row != null)
                    {
                        newChoice = new ChoiceValue();
                        newChoice.Load(row);
                    }

                    choice = newChoice;

                }
                else
                    choice = _choiceValues.First(c => c.CustomID == customIDToSearch);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
            return choice;

        }

        //Gets the choice object from the name (registers it for future recall)
        public ChoiceValue GetChoice(string name)
        {
            // Blank names return null without a query. Cached names are compared with exact,
            // case-sensitive string equality before the database is asked.
            ChoiceValue choice = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (!_choiceValues.Exists(c => c.Name == name))
                    {
                        ChoiceValue newChoice = null;

                        SQLStatementBuilder st = new SQLStatementBuilder();
                        st.SelectAll(SourceTableName);
                        st.AddEqualCondition(FLD_NAME, name);

                        VNDataRow row = _choicesDS.GetRow(st.GetSQL());
                        if (row != null)
                        {
                            newChoice = new ChoiceValue();
                            newChoice.Load(row);
                            _choiceValues.Add(newChoice);
                        }

                        choice = newChoice;

                    }
                    else
                        choice = _choiceValues.First(c => c.Name == name);
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return choice;
        }

        /// <summary>
        /// Copies the definition properties; Layout and the default-choice lists are not copied.
        /// </summary>
        public void CopyFrom(ChoiceTableDef tableDef)
        {
            this.ID = tableDef.ID;
            this.SourceTableName = tableDef.SourceTableName;
            this.DSType = tableDef.DSType;
            this.Caption = tableDef.Caption;
            this.CustomOrder = tableDef.CustomOrder;
            this.Editable = tableDef.Editable;
            this.FilterContext = tableDef.FilterContext;
            this.FilterProject = tableDef.FilterProject;            
            this.ListType = tableDef.ListType;
        }

        //Factory Constructor
        public static ChoiceTable CreateAndRegister(ChoiceTableDef tblDef, VNDataStoreCollection dataStores, bool onlyAddDefValuesIfNoChoices = false)
        {
            // Order matters. The collection is set first so stores can be resolved, the table is
            // created before its definition is written, and defaults come last so the inserts find
            // the table. The definition goes to the store of the table's own DSType. Errors are
            // logged and the partly set-up table is still returned.
            ChoiceTable table = new ChoiceTable();

            try
            {
                bool addDefaultValues = true;
                VNDataStore ds = dataStores.Get(tblDef.DSType);

                table._dsColl = dataStores;
                table.CopyFrom(tblDef);
                table.CreateInDB(ds);
                table.RegisterInDB(dataStores.Get(tblDef.DSType));

                // With onlyAddDefValuesIfNoChoices, defaults are added only to an empty table.
                // Otherwise they are always offered, and the insert methods skip names or IDs that
                // already exist.
                if (onlyAddDefValuesIfNoChoices)
                {
                    if (ds.GetTable(tblDef.SourceTableName).GetRecordCount() == 0)
                        addDefaultValues = true;
                    else
                        addDefaultValues = false;
                }
                else
                    addDefaultValues = true;

                if (addDefaultValues)
                {
                    // The name list, the enum and the dictionary are each applied when set, in
                    // that order.
                    if (tblDef.DefaultChoices != null)
                        table.AddChoicesToDB(tblDef.DefaultChoices);

                    if (tblDef.DefaultChoicesEnum != null)
                        table.UpdateFromEnum(tblDef.DefaultChoicesEnum);

                    if (tblDef.DefaultChoicesDict != null)
                        table.AddChoicesToDB(tblDef.DefaultChoicesDict);
                }                
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return table;
        }
    
        
        /// <summary>
        /// Adds the nDependentFieldID column that AddChoiceToDB checks for, then records the
        /// dependent table's name in the definition row.
        /// </summary>
        public void CreateDependentValueColumnInTable(string dependentTable)
        {
            Table.AddField("nDependentFieldID", DataType.Number);

            //Regsiter dependency in the tblDtsFieldValueTables
            RegisterDependentTable(dependentTable);
        }

        /// <summary>
        /// Only updates an existing definition row, looked up in the store of this table's own
        /// DSType. If that row is missing, nothing is written and nothing is logged.
        /// </summary>
        private void RegisterDependentTable(string dependentTable)
        {
            try
            {
                VNDataStore ds = _dsColl.Get((int)DSType);

                DBTable dtsTable = new DBTable(ds, TBL_DTS_FIELD_VALUE_TABLES);

                if (dtsTable.Exists())
                {
                    if (VNSystemRelationshipObject.ExistsInDB(TBL_DTS_FIELD_VALUE_TABLES, FLD_DS_TYPE, (int)DSType, FLD_SRC_TBL_NAME, SourceTableName, ds))
                    {
                        SQLStatementBuilder st = new SQLStatementBuilder();
                        st.Start_Update(TBL_DTS_FIELD_VALUE_TABLES);
                        st.AddUpdateSet(FLD_DEPENDENT_TABLE, dependentTable);

                        st.AddEqualCondition(FLD_SRC_TBL_NAME, SourceTableName);
                        st.AddEqualCondition(FLD_DS_TYPE, (int)DSType);

                        MqEventLog.LogInformation("ChoiceTable.AddToDB, Updating definition of choice table. SQL:" + st + " in " + ds.DatabaseName);

                        ds.ExecuteNonQuery(st);
                    }
                }
                else
                {
                    MqEventLog.LogWarning("ChoiceTable.RegisterInDB, Table tblDtsFieldValueTables doesn't exist in " + ds.DatabaseName +
                        " when registering " + SourceTableName + " (" + DSType + ")");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// enumObject must be a boxed enum whose underlying type is int, or the cast throws.
        /// </summary>
        public static string ConvertEnumToName(object enumObject)
        {
            System.Type type = enumObject.GetType();
            return ConvertEnumToName(type, (int)enumObject);
        }

        /// <summary>
        /// Underscores become spaces, so Long_Dynamic_MCol gives "Long Dynamic MCol". A value with
        /// no named member makes Enum.GetName return null, and Replace then throws.
        /// </summary>
        public static string ConvertEnumToName(System.Type enumType, int enumValue)
        {
            return Enum.GetName(enumType, enumValue).Replace('_', ' ');
        }

        /// <summary>
        /// Returns the newest Last_Imported_Date in the table, converted by MqCenUtils.IfNullDate.
        /// It comes from a one-row query sorted descending, so the table must have that column.
        /// </summary>
        public DateTime GetLatestImportedTS()
        {
            DateTime latestTS = DateTime.MinValue;

            SQLStatementBuilder st = new SQLStatementBuilder();
            st.Select("Last_Imported_Date", SourceTableName, 1);
            st.OrderBy("Last_Imported_Date", OrderDirection.Descending);            

            latestTS = MqCenUtils.IfNullDate(ChoicesDataStore.ExecuteScalar(st));
            
            return latestTS;
        }
    }
}
