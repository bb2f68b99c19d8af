/*
 * Turns source records of type S into AssetBase records in the assets project, one at a time, for
 * a generic ImportProcess that uses this class as its IExternalEntityConverter. ImportOne fills an
 * asset from the converter's FillSpecificData and the rule's mapped fields, then adds common data
 * (import date and time, organization, converter field values, rule defaults). ImportAsset then
 * looks for an existing record by external ID, unique fields and asset type, and either updates
 * that record or creates a new one. Both save paths follow the rule's ImportNewItemsAndSync mode,
 * raise the rule's TotalSynchronized, TotalAdded or TotalErrors counters, and append lines to the
 * two log builders. BeforeStartImport takes over the process's Parameters and sets the
 * AdditionalFieldValues that SetCommonData copies into each asset. Exceptions are logged and
 * swallowed at every level, so a failing record does not stop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MqCenCore;
using System.Data;
using MqUtilsNET;
using RecordImporter.Enums;
using CyneZo;

namespace RecordImporter
{
    public partial class AssetConverter<S, U>  : IExternalEntityConverter<S, AssetBase, U>
    {
        /// <summary>
        /// Used to read the secondary unique field setting and, in BeforeStartImport, to get the
        /// assets project again.
        /// </summary>
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Gets one "ID,Name,ExternalID" line for each asset that CreateAsset adds; the constructor
        /// seeds it with a header line.
        /// </summary>
        private readonly StringBuilder _logAssetsImported;
        /// <summary>
        /// Gets one "ID,Name,ExternalID" line for each record that UpdateAsset synchronizes, under
        /// the header line the constructor sets.
        /// </summary>
        private readonly StringBuilder _logAssetsSynced;
        /// <summary>
        /// Set once in the constructor and passed to FindExistingMatchingEntity as the unique
        /// fields used to match an existing record.
        /// </summary>
        private List<int> _uniqueFieldIDs;
        private FieldValueCollection _defValues;

        #region Public Properties

        public ImportRule ImpRuleDefinition { get; set; }

        public virtual int PageSize { get; set; }
        /// <summary>
        /// Values merged into every asset by SetCommonData when non-null; BeforeStartImport fills
        /// it with the rule's IntegrationSource.
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }
        /// <summary>
        /// Its ImportNewItemsAndSync decides whether CreateAsset and UpdateAsset may write, and
        /// OnlySaveFieldsIfEmptyInTheDB is handed to the record update.
        /// </summary>
        public ImportProcessParameters Parameters { get; set; }
        #endregion //Public Properties

        public AssetConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            this.ImpRuleDefinition = importRule;
            this._session = session;
            this.Parameters = new ImportProcessParameters();
            // Casts the rule's stored mode, so the save paths already have a mode before
            // BeforeStartImport replaces Parameters.
            this.Parameters.ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)this.ImpRuleDefinition.ImportNewItemsAndSync;
            // LoadUniqueFields reads _session, so _session must be assigned before this call, as
            // it is on the line above.
            this._uniqueFieldIDs = this.LoadUniqueFields();

            // The assets project is needed by ImportOne, CreateAsset and the rule's default values
            // in SetCommonData.
            this._projectAssets = session.Projects.Get(Constants.Project.Assets.TID);

            this._logAssetsImported = new StringBuilder("Imported Assets:\n");
            this._logAssetsSynced = new StringBuilder("Synchronized Assets:\n");
        }


        /// <summary>
        /// The list it returns holds only the serial number field ID, so unique-field matching in
        /// FindAsset compares serial numbers.
        /// </summary>
        private List<int> LoadUniqueFields()
        {
            List<int> uniqueFields = new List<int>();
            uniqueFields.Add(MqCenCore.Asset.DtsFields.SerialNumber.ID);

            //If we want a secondary unique field just add it here.
            int secondaryFieldID = _session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.DevicesSecondaryUniqueFieldID);
            return uniqueFields;
        }

        /// <summary>
        /// Writes the incoming values onto an existing record unless the mode is DoNotSyncExisting.
        /// On success it counts a sync and logs a line; on failure it counts an error. The message
        /// is always logged at Debug level at the end.
        /// </summary>
        private void UpdateAsset(AssetBase assetToImport, DtsRecord assetToUpdate, Profiler profiler)
        {
            string logMessage = "Synchronizing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                // In DoNotSyncExisting mode the record is left untouched and no counter changes;
                // only the skip message is logged.
                if (this.Parameters.ImportNewItemsAndSync != MqCenCore.ImportRule.ImportNewItemsAndSyncEnum.DoNotSyncExisting)
                {
                    // Runs before SetUpdateNotes, so the notes land on the fields that are left
                    // after the source fields are removed.
                    this.PreventOverwritingTheMainSource(assetToImport);

                    SetUpdateNotes(assetToImport);

                    //Don't overwrite the external ID..
                    if (String.IsNullOrEmpty(assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.ExternalID)))
                    {
                        // Dropping an empty external ID keeps the update from writing a blank over
                        // the value already stored in the record.
                        assetToImport.AdditionalData.Remove(MqCenCore.Asset.DtsFields.ExternalID);
                    }

                    profiler.Start("assetToUpdate.Update");
                    UpdatableDtsRecord.UpdateParams updateParams = new UpdatableDtsRecord.UpdateParams();
                    // Passed through so the update can limit itself to fields that are still empty
                    // in the database when the process asks for that.
                    updateParams.OnlySaveFieldsIfEmptyInTheDB = this.Parameters.OnlySaveFieldsIfEmptyInTheDB;

                    UpdatableDtsRecord.UpdateResults updateResults;

                    // Update reports success through its return value; updateResults.Message is
                    // added to the log line in both branches.
                    if (assetToUpdate.Update(assetToImport.AdditionalData, updateParams, out updateResults))
                    {
                        profiler.Stop();
                        logMessage += " => was synchronized (External ID:" + this.GetExternalID(assetToImport) + "). " + updateResults.Message;
                        this.ImpRuleDefinition.TotalSynchronized++;
                        // Uses the existing record's ID, because an update creates no new ID.
                        this._logAssetsSynced.Append(assetToUpdate.ID + "," + assetToImport.Name + "," + this.GetExternalID(assetToImport) + "\n");
                    }
                    else
                    {
                        this.ImpRuleDefinition.TotalErrors++;
                        logMessage += " => Failed to synchronize (External ID:" + this.GetExternalID(assetToImport) + "). " + updateResults.Message;
                        this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqUtilsNET.MqEventLog.EventLogLevel.Errors);
                        // Cleared after logging at Errors level, so the closing Debug call does
                        // not log the same message again.
                        logMessage = "";
                    }
                }
                else
                {
                    logMessage += " => " + "Skipping updating the asset because the rule does not allow updating items.";
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the Debug log below still writes whatever message was
                // built before the exception.
                MqEventLog.LogError(ex);
            }
            this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Puts a note naming the import source, rule name and rule ID on the first fields of
        /// AdditionalData.
        /// </summary>
        private void SetUpdateNotes(AssetBase assetToImport)
        {
            int fieldLevelNotesLimit = 0;
            string note = "Imported from source: " + this.ImpRuleDefinition.ImportSource + "\nImport Rule:" + this.ImpRuleDefinition.Name + ", ID:" + this.ImpRuleDefinition.ID;

            foreach (FieldValue fieldValue in assetToImport.AdditionalData)
            {
                fieldValue.Notes = note;

                fieldLevelNotesLimit++;

                // The counter goes up before the check, so the loop stops after the sixth field (6
                // > 5). At most six fields get the note, and an empty collection gets none.
                if (fieldLevelNotesLimit > 5)
                {
                    break;
                }
            }
        }

        private void PreventOverwritingTheMainSource(AssetBase assetToImport)
        {
            // When Source_Type equals 49, all three source fields are removed, so the update keeps
            // the source values already stored on the record.
            if (assetToImport.AdditionalData.GetValueL(MqCenCore.Asset.DtsFields.Source_Type) == 49)
            {
                assetToImport.AdditionalData.Remove(MqCenCore.Asset.DtsFields.Source_Type);
                assetToImport.AdditionalData.Remove(MqCenCore.Asset.DtsFields.Source_Name);
                assetToImport.AdditionalData.Remove(MqCenCore.Asset.DtsFields.IntegrationSource);
            }
        }

        /// <summary>
        /// Creates a new asset unless the mode is DoNotImportNew, stamping it with the rule's
        /// source, name and ID. A missing asset type or a non-positive new ID counts as an error.
        /// </summary>
        private void CreateAsset(AssetBase assetToImport)
        {
            string logMessage = "Importing Asset with Serial Number: " + assetToImport.SerialNumber + ", Asset Tag: " + assetToImport.AssetTag;
            try
            {
                if (this.Parameters.ImportNewItemsAndSync != ImportRule.ImportNewItemsAndSyncEnum.DoNotImportNew)
                {

                    AssetCreator assetCreator = new AssetCreator(_projectAssets);

                    int deviceTypeID = 0;
                    // The source fields are set only on creation; PreventOverwritingTheMainSource
                    // may strip them again on later updates.
                    assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Type, this.ImpRuleDefinition.ImportSource);
                    assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Source_Name, this.ImpRuleDefinition.Name);
                    assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.IntegrationSource, this.ImpRuleDefinition.ID);

                    deviceTypeID = assetToImport.AssetType;
                    // Checked here as well as in ImportAsset; a type of 0 or less means
                    // AssetCreator cannot be told what to create.
                    if (deviceTypeID > 0)
                    {
                        MqEventLog.LogInformationDebug("Starting to assetCreator:" + assetToImport.Name);
                        
                        int newAssetID;
                        UpdatableDtsRecord.UpdateResults importResults;
                        newAssetID = assetCreator.Create(deviceTypeID, assetToImport.AdditionalData, out importResults);

                        // Create returns the new record's ID; 0 or less means it failed, with the
                        // reason in importResults.Message.
                        if (newAssetID > 0)
                        {
                            this.ImpRuleDefinition.TotalAdded++;
                            logMessage += (" => Added (External ID:" + this.GetExternalID(assetToImport) + ")");
                            // Uses the ExternalID property directly, not the GetExternalID
                            // fallback chain that the message on the line above uses.
                            this._logAssetsImported.Append(newAssetID + "," + assetToImport.Name + "," + assetToImport.ExternalID + "\n");
                        }
                        else
                        {
                            this.ImpRuleDefinition.TotalErrors++;
                            logMessage += " => Failed to add (External ID:" + this.GetExternalID(assetToImport) + "). " + importResults.Message;
                            this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqUtilsNET.MqEventLog.EventLogLevel.Errors);
                            logMessage = "";
                        }
                    }
                    else
                    {
                        this.ImpRuleDefinition.TotalErrors++;
                        logMessage += " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + assetToImport.ExternalID + " because there was no asset type specified";
                        this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqUtilsNET.MqEventLog.EventLogLevel.Errors);
                        logMessage = "";
                    }
                }
                else
                {
                    logMessage += " => Skipping adding " + assetToImport.SerialNumber + ".The import rule does not allow importing new items.";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Debug);
        }

        /// <summary>
        /// Adds the fields every imported asset shares, in this order: import date and time, the
        /// rule's organization if set, the converter's AdditionalFieldValues if present, then the
        /// rule's default values for the assets project.
        /// </summary>
        private void SetCommonData<T,T1>(AssetBase assetToImport, IExternalEntityConverter<T, AssetBase,T1> converter, ImportRule rule)
        {
            try
            {
                
                // Both the date field and the time field get the same DateTime.Now value.
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Last_Imported_Time, DateTime.Now);

                if (rule.Organization != null)
                {
                    assetToImport.AdditionalData.Add(MqCenCore.Asset.DtsFields.Organization, rule.Organization.ID);
                }

                if (converter.AdditionalFieldValues != null && converter.AdditionalFieldValues.List != null)
                {
                    assetToImport.AdditionalData.Add(converter.AdditionalFieldValues.List);
                }

                FieldValueCollection defaultValues = ImpRuleDefinition.GetDefaultValues(_projectAssets);
                assetToImport.AdditionalData.Add(defaultValues.List);

                this.ImpRuleDefinition.Logger.LogInformation("Preparing to import asset with external id: " + GetExternalID(assetToImport), MqEventLog.EventLogLevel.Debug);

            }
            catch (Exception ex)
            {
                // Logged only at Debug level and swallowed, so ImportOne still saves the asset
                // with whatever fields were added before the error.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
            }
        }

        /// <summary>
        /// Returns the built asset whether or not it was saved. It returns null when assetSrc is
        /// null or when building the AssetBase throws.
        /// </summary>
        public AssetBase ImportOne(S assetSrc, ImportProcess<S, AssetBase, U> importProcess)
        {
            AssetBase asset = null;

            try
            {
                if (assetSrc != null)
                {
                    asset = new AssetBase(_projectAssets);

                    MqEventLog.LogInformationDebug("Starting to process");
                    // Converter-specific and mapped fields are filled first, then common data,
                    // then the asset is matched and saved; matching needs the asset type and
                    // serial number set by the converter.
                    // An asset whose converter-specific data could not be filled is not saved.
                    if (SetConverterSpecificData(asset, assetSrc, importProcess, _projectAssets))
                    {
                        SetCommonData(asset, importProcess.Converter, ImpRuleDefinition);
                        MqEventLog.LogInformationDebug("Finish setting data:" + asset.Name);
                        ImportAsset(asset, importProcess);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return asset;
        }

        /// <summary>
        /// Saves an asset with a positive AssetType by updating the matching record, or by creating
        /// one when there is no match. An asset without a valid type counts as an error and is not
        /// saved.
        /// </summary>
        private void ImportAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            try
            {
                if (assetToImport != null)
                {
                    if (assetToImport.AssetType > 0)
                    {
                        // FindAsset returns null both when nothing matches and when the lookup
                        // throws, so either case leads to CreateAsset.
                        DtsRecord existingAsset = this.FindAsset(assetToImport, importProcess);

                        if (existingAsset != null)
                        {
                            this.UpdateAsset(assetToImport, existingAsset, importProcess._profiler);
                        }
                        else
                        {
                            this.CreateAsset(assetToImport);
                        }
                    }
                    else
                    {
                        this.ImpRuleDefinition.TotalErrors++;
                        string logMessage = " => Failed to add asset [" + assetToImport.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + GetExternalID(assetToImport) + " because there is no valid Asset Type specified";
                        this.ImpRuleDefinition.Logger.LogInformation(logMessage, MqUtilsNET.MqEventLog.EventLogLevel.Errors);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Looks for an existing record by external ID and the unique fields, limited to the same
        /// asset type. It returns null if nothing matches or the lookup fails.
        /// </summary>
        private DtsRecord FindAsset(AssetBase assetToImport, ImportProcess<S, AssetBase, U> importProcess)
        {
            var externalID = this.GetExternalID(assetToImport);
            int assetType = assetToImport.AssetType;
            DtsRecord foundAsset = null;

            try
            {
                MqEventLog.LogInformation("Looking for an existing asset with SID:" + externalID + " and Asset Type:" + assetType, MqEventLog.EventLogLevel.Errors);

                // Filtering
                SQLStatementBuilder statementBuilder = new SQLStatementBuilder();
                // Limits the search to the incoming asset type, so a record of a different type
                // with the same serial number is not found.
                statementBuilder.AddEqualCondition(MqCenCore.Asset.DtsFields.AssetType, assetType);
                
                importProcess._profiler.Start("FindExistingMatchingEntity");
                foundAsset = importProcess.FindExistingMatchingEntity(externalID, assetToImport.AdditionalData, this._uniqueFieldIDs.ToArray<int>(), statementBuilder);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return foundAsset;
        }

        /// <summary>
        /// Returns the first non-empty value among the ExternalID property, the ExternalID_Excel
        /// field and the ExternalID_VecDiscovery field. For example, an empty ExternalID with Excel
        /// value "A1" gives "A1". If all three are empty, the last lookup's value is returned.
        /// </summary>
        private string GetExternalID(AssetBase assetToImport)
        {
            string externalID = assetToImport.ExternalID;
            
            if (String.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.ExternalID_Excel);
            }
            
            if (String.IsNullOrEmpty(externalID))
            {
                externalID = assetToImport.AdditionalData.GetValueS(MqCenCore.Asset.DtsFields.ExternalID_VecDiscovery);
            }
            return externalID;
        }

        /// <summary>
        /// Fills the asset from the source through the converter, then from the rule's mapped
        /// fields.
        /// </summary>
        private static bool SetConverterSpecificData<T0,T1>(AssetBase targetObject, T0 sourceObj, ImportProcess<T0, AssetBase,T1> importProcess, VNProject projectAssets)
        {
            try
            {
                // A false result here is the only way this method returns false, and it makes
                // ImportOne skip saving the asset.
                if (!importProcess.Converter.FillSpecificData(sourceObj, targetObject))
                {
                    return false;
                }
                SetConverterSpecificData_MappedFields(targetObject, sourceObj, importProcess, projectAssets);
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Also reached after a caught exception, so ImportOne goes on to save the asset in
            // that case.
            return true;
        }


        /// <summary>
        /// The data imported from the mapped field cursor (or excel list) may have some extended fields, we need to setup those also in the imported record
        /// if they are valid for this project.
        /// </summary>
        /// <typeparam name="T0"></typeparam>
        /// <param name="targetObject"></param>
        /// <param name="sourceObj"></param>
        /// <param name="importProcess"></param>
        /// <param name="projectAssets"></param>
        private static void SetConverterSpecificData_MappedFields<T0, T1>(AssetBase targetObject, T0 sourceObj, ImportProcess<T0, AssetBase, T1> importProcess, VNProject projectAssets)
        {
            try
            {
                foreach (MappedField fld in importProcess.RuleDefinition.MappedFields)
                {
                    // Disabled mapped fields, and fields that are not valid for this project, are
                    // skipped.
                    if (!fld.Disabled && fld.IsValidForSpecificImport(projectAssets))
                    {
                        // A mapped field ID that the assets project does not define gives null and
                        // is skipped.
                        Field assetField = projectAssets.Fields.GetField(fld.FieldID);
                        if (assetField != null)
                        {
                            object val = ConvertPropertyToValue(fld, sourceObj);
                            var stringValue = MqCenUtils.IfNull(val);
                            
                            //While choice tables are supported we will not add that value if it is not in the db already,
                            //since usually this will result in an error when writing the value to the DB.  However, we will
                            //create it in the DB for use on the next import so that next time it does get added (MARK-19356)
                            if (val != null && stringValue != "")
                            {
                                // A new choice is written to the database only if the field has a
                                // choice table, the value is not among its choices, and the mapped
                                // field allows creating it.
                                if (!string.IsNullOrEmpty(assetField.ChoiceTable) &&
                                     !assetField.ChoiceValues.ValueExists(stringValue) &&
                                    fld.CreateChoiceValIfMissing)
                                {
                                    assetField.ChoiceValues.AddChoiceToDB(stringValue);
                                }

                                targetObject.AdditionalData.Add(assetField, val);
                                importProcess.RuleDefinition.Logger.LogInformation("Saving the additional field " + assetField.Caption + " from the mapped fields with the value:" + stringValue, MqEventLog.EventLogLevel.Info);
                            }
                        }

                    }
                }
                importProcess._profiler.Stop();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the source property named by ExternalFieldName. DateTime values become a short
        /// date string in the current culture, so the time part is lost. Integer and string values
        /// pass through, and other types are returned unchanged. A null value or any exception
        /// gives an empty string.
        /// </summary>
        private static object ConvertPropertyToValue(MappedField mappedFld, object srcObject)
        {
            try
            {
                //Get the object src obj by External name (in this case the propery from the object)
                object value = ObjectPropertiesCollection.GetPropValue(mappedFld.ExternalFieldName, srcObject);

                if (value != null)
                {
                    PropertyValueType typeOfValue = ImportToDataTableConverter.GetValueType(value);

                    switch (typeOfValue)
                    {
                        case PropertyValueType.DateTimeType:
                            value = ((DateTime)value).ToShortDateString();
                            break;
                        case PropertyValueType.IntegerType:
                            value = (int)value;
                            break;
                        case PropertyValueType.StringType:
                            value = value.ToString();
                            break;
                        case PropertyValueType.Unknown:
                            MqEventLog.LogInformation(mappedFld.ExternalFieldName +  " is of a type unknown.", MqEventLog.EventLogLevel.Warnings);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // An empty string makes the caller skip this field, because its string form is
                    // empty.
                    value = string.Empty;
                }

                return value;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return string.Empty;
            }
        }


        #region IExternalEntityConverter methods

        /// <summary>
        /// This method is called before an import process.
        /// </summary>
        /// <param name="importProcess"> object ImportProcess</param>
        /// <returns> returns true if everything is OK.</returns>
        public virtual bool BeforeStartImport(ImportProcess<S, AssetBase, U> importProcess)
        {
            // Builds a fresh collection on the assets project holding only IntegrationSource set
            // to the rule ID.
            AdditionalFieldValues = new FieldValueCollection(_session.Projects.Get(Constants.Project.Assets.TID));

            AdditionalFieldValues.Add(MqCenCore.Asset.DtsFields.IntegrationSource, importProcess.RuleDefinition.ID);

            // SetCommonData reads the values through importProcess.Converter, so they must be
            // assigned there as well as on this instance.
            importProcess.Converter.AdditionalFieldValues = AdditionalFieldValues;
            // Replaces the Parameters built in the constructor, including the
            // ImportNewItemsAndSync mode seeded from the rule.
            this.Parameters = importProcess.Parameters;

            return true;
        }

        /// <summary>
        /// Fills the target entity with the data specific to the source entity.
        /// </summary>
        /// <param name="sourceObj">Source entity.</param>
        /// <param name="targetObject">Target entity.</param>
        /// <returns>Returns true if everything was OK.</returns>
        public virtual bool FillSpecificData(S sourceObj, AssetBase targetObject)
        {
            // Throws unless a derived converter overrides it; SetConverterSpecificData calls it
            // through importProcess.Converter for every record.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Executed before each add process if any specific processing is required.
        /// </summary>
        /// <param name="sourceObj"> source entity.</param>
        /// <param name="importProcess"> object ImportProcess.</param>
        /// <returns> returns true if the add process should be continued.</returns>
        public virtual bool ValidateAdd(S sourceObj, ImportProcess<S, AssetBase, U> importProcess)
        {
            // The default lets every add go ahead.
            return true;
        }
        /// <summary>
        /// This methodcan be overloaded for getting a different field for existence check. 
        /// Id the target object.
        /// </summary>
        /// <returns>Class Field containing the Id field of the target object.</returns>
        public virtual int GetExternalIDField()
        {
            // By default the existence check uses the ExternalID field.
            return MqCenCore.Asset.DtsFields.ExternalID.ID;
        }

        public virtual bool AfterPageImport(object source, ref U page)
        {
            // The default accepts every page after it is imported.
            return true;
        }

        public virtual string GetCommonID(S sourceEntity)
        {
            // The default gives every source entity an empty common ID.
            return "";
        }

        public string GetCommonID(AssetBase targetEntity)
        {
            // On the target side, the serial number is the common ID.
            return targetEntity.SerialNumber;
        }

        public virtual bool GetPageToImport(object source, ref U page, ref IList<S> nextPageToImport)
        {
            // Throws unless a derived converter overrides it with its own paging.
            throw new NotImplementedException();
        }
        #endregion // IExternalEntityConverter methods
    }
}
