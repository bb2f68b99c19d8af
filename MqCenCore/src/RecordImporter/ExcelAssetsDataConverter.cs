/*
 * Converts spreadsheet rows into asset objects for the asset plan cycle and disposal project, as a
 * page-based importer built on AssetConverter. BeforeStartImport switches off the asset type, name
 * and allocated-person mappings, and AfterPageImport switches the first two back on after each
 * page. For each row, FillSpecificData sets the external ID and name and loads the mapped values
 * into AdditionalData. It then calls the setters that turn user, type and location text into IDs
 * from the session. Asset type matches are cached in _dataConverter for the converter's lifetime,
 * and location setters write resolved IDs back into the source row.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// A class for converting a source record into a target object model
    /// PageParam1 = DataTable
    /// PageParam2 = List&lt;DataRow>
    /// FromClass = DataRow
    /// ToClass = StdAsset
    /// </summary>
    public class ExcelAssetsDataConverter : AssetConverter<DataRow, List<DataRow>>
    {
        /// <summary>
        /// Per-instance cache of resolved asset types, keyed by source column name and source
        /// value, so a repeated type text in later rows skips the AssetTypeCollection lookup.
        /// </summary>
        DataConverter _dataConverter;
        public ExcelAssetsDataConverter(MqCenCore.MqCensusSessionCore session, MqCenCore.ImportRule importRule) : base(session, importRule)
        {
            _dataConverter = new DataConverter();
            // The project is fetched once and is the source of the fields, users, locations and
            // edition that GetCommonID and the Set methods read.
            _project = session.Projects.Get(VNProject.ProjTemplate.AssetPlanCycleAndDisposal);
        }
        /// <summary>
        /// Re-enables the asset type and name mappings once a page has been imported.
        /// Allocated_To_Person is not re-enabled here. A mapping that is absent from the rule is
        /// skipped.
        /// </summary>
        public override bool AfterPageImport(object source, ref List<DataRow> page)
        {
            // Only the first mapping whose FieldID matches is re-enabled. Allocated_To_Person,
            // disabled in BeforeStartImport, stays disabled for the rest of the import.
            foreach (DeclaredDtsField assetMPField in new[] { Asset.DtsFields.AssetType, Asset.DtsFields.Name })
            {
                MqCenCore.MappedField field = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == assetMPField.ID);
                if (field != null)
                {
                    field.Disabled = false;
                }
            }
            return false;
        }
        /// <summary>
        /// Runs once before any page and disables the first mapping for each of the three fields.
        /// The Set methods still look these mappings up by FieldID without checking Disabled, so
        /// they go on reading those columns.
        /// </summary>
        public override bool BeforeStartImport(ImportProcess<DataRow, MqCenCore.AssetBase, List<DataRow>> importProcess)
        {
            //Apply business logic
            DisableMappedFields(Asset.DtsFields.AssetType);
            DisableMappedFields(Asset.DtsFields.Name);
            DisableMappedFields(Asset.DtsFields.Allocated_To_Person);
            return true;
        }
        /// <summary>
        /// This method raw fills all mapped fields right before we make a check
        /// </summary>
        /// <param name="sourceObj"></param>
        /// <param name="targetObject"></param>
        public override bool FillSpecificData(DataRow sourceObj, MqCenCore.AssetBase targetObject)
        {
            bool FillData = true;
            // Any exception is logged and swallowed, and FillData is never changed, so the method
            // returns true even when the asset is only partly filled.
            try
            {
                if (sourceObj != null)
                {
                    MappedDataRow mappedDataRow = new MappedDataRow(ImpRuleDefinition.MappedFields, sourceObj);
                    if (mappedDataRow != null)
                    {
                        // The external ID is read from the rule's unique fields and stored under
                        // ExternalID_Excel, which is the field GetExternalIDField reports.
                        string AssetExternalID = mappedDataRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                        ImpRuleDefinition.Logger.LogInformation("Importing the asset with External ID:" + AssetExternalID, MqEventLog.EventLogLevel.Information);
                        targetObject.AdditionalData.Add(Asset.DtsFields.ExternalID_Excel, AssetExternalID);
                        // When the rule has no Name mapping, the column name passed is "", and an
                        // empty result sends the name to the unique-field fallback below.
                        targetObject.Name = mappedDataRow.VNDataRow.Get(ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == Asset.DtsFields.Name.ID)?.ExternalFieldName ?? "");
                        if (string.IsNullOrEmpty(targetObject.Name))
                        {
                            // Example: a row with a blank name column and unique value "A-100"
                            // gets the name "A-100", the same text as its external ID.
                            targetObject.Name = mappedDataRow.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                        }
                        // This bulk load runs before the Set calls below, so values they add to
                        // AdditionalData come after the raw mapped values.
                        targetObject.AdditionalData.Load(mappedDataRow.VNDataRow, ImpRuleDefinition.MappedFields);

                    }
                    else
                    {
                        MqEventLog.LogWarning("No sourceAssetRow");
                    }
                    // Order matters. SetName relies on the name chosen above, and SetLocation
                    // rewrites location columns in sourceObj itself, so those columns hold IDs
                    // once it returns.
                    SetAssetType(sourceObj, targetObject);
                    SetAllocatedPerson(sourceObj, targetObject);
                    SetName(sourceObj, targetObject);
                    SetLocation(sourceObj, targetObject);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Detailed);
            }
            return FillData;
        }
        public override string GetCommonID(DataRow sourceEntity)
        {
            // The serial number column is looked for under three keys in turn: the field's GID,
            // then its caption, then its name. The first non-empty value wins.
            string serialNumber = "";
            Field serialNumberField = _project.Fields.GetField(Asset.DtsFields.SerialNumber);
            serialNumber = VNDataRow.Get(sourceEntity, serialNumberField.GID);

            if (string.IsNullOrEmpty(serialNumber))
            {
                // Example: a sheet whose header is the caption text, not the GID, yields an empty
                // value on the first try and is matched here.
                serialNumber = VNDataRow.Get(sourceEntity, serialNumberField.Caption);
            }
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = VNDataRow.Get(sourceEntity, serialNumberField.Name);
            }

            MqEventLog.LogInformationDebug("GetCommonID returned:" + serialNumber);

            // Returns "" when none of the three keys gives a value.
            return serialNumber;
        }
        public override int GetExternalIDField()
        {
            return Asset.DtsFields.ExternalID_Excel.ID;
        }
        public override bool GetPageToImport(object source, ref List<DataRow> page, ref IList<DataRow> nextPageToImport)
        {
            bool bResult = false;
            try
            {
                // The page is passed on whole as the next page. The result is false only when the
                // page is null or an exception is logged.
                nextPageToImport = page;
                if (nextPageToImport != null)
                {
                    bResult = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Detailed);
            }
            return bResult;
        }
        /// <summary>
        /// Method for Load inital mappings in ImportRule
        /// </summary>
        /// <param name="records"></param>
        /// <param name="projectAssets"></param>
        /// <param name="rule"></param>
        public void LoadAdditionalMappings(DataTable records, VNProject projectAssets, MqCenCore.ImportRule rule)
        {
            // The mapping work is delegated to ExcelDataConverter, which adds in-memory mappings
            // for unmapped columns to the given rule.
            ExcelDataConverter converter = new ExcelDataConverter();
            converter.LoadAdditionalMappings(records, projectAssets, rule);
        }
        public override bool ValidateAdd(DataRow objectToAdd, ImportProcess<DataRow, MqCenCore.AssetBase, List<DataRow>> importProcess)
        {
            // No per-row check is made, so every converted row is accepted for adding.
            return true;
        }
        private void DisableMappedFields(DeclaredDtsField assetMPField)
        {
            try
            {
                // Only the first mapping matching the field is disabled, and any failure is logged
                // without stopping the import.
                IEnumerable<MqCenCore.MappedField> deactivateFields = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == assetMPField.ID);
                if (deactivateFields != null)
                {
                    MqCenCore.MappedField field = deactivateFields.FirstOrDefault();
                    if (field != null)
                    {
                        field.Disabled = true;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        /// <summary>
        /// Set ExternalID of user to FieldAllocatedPerson
        /// </summary>
        /// <param name="record"></param>
        /// <param name="targetObject"></param>
        private void SetAllocatedPerson(DataRow record, MqCenCore.AssetBase targetObject)
        {
            // Resolves the allocated-person column to a user ID. The mapping is found by FieldID,
            // so it works while that mapping is disabled.
            MqCenCore.MappedField MpFieldPerson = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.Allocated_To_Person.ID).FirstOrDefault();
            if (MpFieldPerson != null)
            {
                if (VNDataRow.ColumnExists(record, MpFieldPerson.ExternalFieldName))
                {
                    MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, allocated to person value = " + MqCenUtils.IfNull(record[MpFieldPerson.ExternalFieldName]), MqEventLog.EventLogLevel.Information);
                    string SourceUserExId = VNDataRow.Get(record, MpFieldPerson.ExternalFieldName);
                    // Empty text and the name of the None user macro mean no allocation, and
                    // AllocatedToPerson is left unchanged.
                    if (SourceUserExId != "" && SourceUserExId != MqCenCore.UserMacros.None.Name)
                    {
                        // The None macro's ID written as a string is treated the same as its name.
                        if (SourceUserExId != MqCenCore.UserMacros.None.ID.ToString())
                        {
                            int ValNumber = 0;
                            int.TryParse(SourceUserExId, out ValNumber);
                            // A numeric value must be positive to be looked up, and any
                            // non-numeric text is looked up as is. Example: "0" and "-2" are
                            // skipped, while "15" and "jdoe" go to FirstWithAnyKey.
                            if (ValNumber > 0 || !MqCenUtils.IsNumeric(SourceUserExId))
                            {
                                // The value is matched against any of the user's keys, so an ID or
                                // another identifying value can both match.
                                MqCenCore.UserAccount destUser = _project.Session.UserAccounts.FirstWithAnyKey(SourceUserExId);
                                if (destUser != null)
                                {
                                    try
                                    {
                                        // An exception from the setter is logged and the row
                                        // carries on without an allocated person.
                                        targetObject.AllocatedToPerson = destUser.ID;
                                    }
                                    catch (Exception ex)
                                    {
                                        MqEventLog.LogError(ex);
                                    }
                                }
                                else
                                {
                                    // A value that matches no user is reported through the rule's
                                    // logger and the field is left unset.
                                    ImpRuleDefinition.Logger.LogInformation("No valid user was found when mapping from the source file data in " + MpFieldPerson.ExternalFieldName, MqEventLog.EventLogLevel.Information);
                                }
                            }
                        }
                    }
                    MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, allocated to person value = " + MqCenUtils.IfNull(record[MpFieldPerson.ExternalFieldName]), MqEventLog.EventLogLevel.Information);
                }
            }
        }
        private void SetAssetType(DataRow record, MqCenCore.AssetBase targetObject)
        {
            // Resolves the asset type column to an AssetType ID through the shared cache, falling
            // back to the project's type collection.
            MqCenCore.MappedField MpFieldAssetType = ImpRuleDefinition.MappedFields.Where(f => f.FieldID == Asset.DtsFields.AssetType.ID).FirstOrDefault();
            if (MpFieldAssetType != null)
            {
                if (VNDataRow.ColumnExists(record, MpFieldAssetType.ExternalFieldName))
                {
                    MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, asset type value = " + MqCenUtils.IfNull(record[MpFieldAssetType.ExternalFieldName]), MqEventLog.EventLogLevel.Information);
                    string destTypeID = VNDataRow.Get(record, MpFieldAssetType.ExternalFieldName);
                    if (!string.IsNullOrEmpty(destTypeID))
                    {
                        string sourceVal = destTypeID;

                        //Check if this value has already been converted
                        if (!_dataConverter.LookupMatch(MpFieldAssetType.ExternalFieldName, sourceVal, ref destTypeID))
                        {
                            // On a cache miss, the type is looked up in the project by the text
                            // value. Only a found type is cached, so an unknown value is looked up
                            // again on each row that repeats it.
                            MqCenCore.AssetType destType = new MqCenCore.AssetTypeCollection(_project).Get(destTypeID);
                            if (destType != null)
                            {
                                targetObject.AssetType = destType.ID;
                                _dataConverter.AddMatch(MpFieldAssetType.ExternalFieldName, sourceVal, destType.ID.ToString());
                            }
                        }
                        else
                        {
                            //Found match from previous conversions
                            targetObject.AssetType = MqCenUtils.IfNullL(destTypeID);
                        }
                    }
                    // A type that was blank, unknown or not found leaves the asset with 0 or
                    // ID_NotFound. That is only logged here, with the name and external ID already
                    // in AdditionalData.
                    if (targetObject.AssetType == 0 || targetObject.AssetType == ChoiceTable.ID_NotFound)
                    {
                        string message = " => Failed to add asset [" + targetObject.AdditionalData.GetValueS(Asset.DtsFields.Name) + "] with external ID: " + targetObject.AdditionalData.GetValueS(GetExternalIDField()) + " because there was no valid Asset Type specified: " + destTypeID;
                        ImpRuleDefinition.Logger.LogInformation(message, MqEventLog.EventLogLevel.Detailed);
                    }
                    MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, asset type value = " + MqCenUtils.IfNull(record[MpFieldAssetType.ExternalFieldName]), MqEventLog.EventLogLevel.Information);
                }

            }
        }
        private void SetLocation(DataRow record, MqCenCore.AssetBase targetObject)
        {
            try
            {
                // Up to three location-type fields are resolved in turn: Location, then School
                // only in the feedsr edition, then CartContainer.
                Field locFld = _project.Fields.GetField(Asset.DtsFields.Location);
                SetLocationField(record, targetObject, locFld);
                if (_project.Session.Edition.Edition == VIZOREdition.EditionEnum.feedsr)
                {
                    Field schoolFld = _project.Fields.GetField(Asset.DtsFields.School);
                    SetLocationField(record, targetObject, schoolFld);
                }
                Field cartContFld = _project.Fields.GetField(Asset.DtsFields.CartContainer);
                SetLocationField(record, targetObject, cartContFld);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }
        private void SetLocationField(DataRow record, MqCenCore.AssetBase targetObject, Field locFld)
        {
            try
            {
                // A field missing from the project, or a null row, is skipped without logging.
                if (record != null && locFld != null)
                {
                    MqCenCore.MappedField MpField = ImpRuleDefinition.MappedFields.FirstOrDefault(f => f.FieldID == locFld.ID);
                    if (MpField != null)
                    {
                        if (VNDataRow.ColumnExists(record, MpField.ExternalFieldName))
                        {
                            string valueBeforeConvert = VNDataRow.Get(record, MpField.ExternalFieldName);
                            MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll Before convert, loc value = " + valueBeforeConvert, MqEventLog.EventLogLevel.Information);
                            // An empty cell leaves both the row and AdditionalData untouched for
                            // this field.
                            if (valueBeforeConvert != "")
                            {
                                MqCenCore.VNLocationCollection locCollection = _project.Session.Locations;
                                MqEventLog.LogInformation("Looking by name for " + valueBeforeConvert, MqEventLog.EventLogLevel.Information);
                                // The first lookup matches the text against any key of an existing
                                // location.
                                MqCenCore.VNLocation loc = locCollection.FirstWithAnyKey(valueBeforeConvert);
                                if (loc == null)
                                {
                                    MqEventLog.LogInformation("Looking by alias for " + valueBeforeConvert, MqEventLog.EventLogLevel.Information);
                                    // With no match, FindMatchOrCreateInLevel is tried with this
                                    // field and false as arguments. Only a non-null location from
                                    // it is used.
                                    loc = locCollection.FindMatchOrCreateInLevel(valueBeforeConvert, null, locFld, false);
                                }
                                if (loc != null)
                                {
                                    valueBeforeConvert = loc.ID.ToString();
                                    // The resolved ID overwrites the cell in the source row, so
                                    // later reads of this column see the ID, not the original
                                    // text. Example: "Room 4" becomes something like "312".
                                    record[MpField.ExternalFieldName] = valueBeforeConvert;
                                    targetObject.AdditionalData.Add(locFld, loc.ID);
                                }
                                MqEventLog.LogInformation("ExcelAssetsDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(record[MpField.ExternalFieldName]), MqEventLog.EventLogLevel.Information);
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(locFld.Name))
                    {
                        MqEventLog.LogError("Couldnt find the MappedField:" + locFld.Name);
                    }
                    else 
                    {
                        MqEventLog.LogError("Couldnt find MappedField:" + locFld.ID);
                    }
                }
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }

        }
        private void SetName(DataRow sourceObj, MqCenCore.AssetBase targetObject)
        {
            try
            {
                // A name still empty after FillSpecificData is taken from a column literally
                // called "Name". A row without that column throws, and the exception is logged
                // here.
                if (string.IsNullOrEmpty(targetObject.Name))
                {
                    targetObject.Name = sourceObj["Name"].ToString();
                }
                // The final name is also stored in AdditionalData under the Name field.
                targetObject.AdditionalData.Add(Asset.DtsFields.Name, targetObject.Name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Detailed);
            }
        }
        private void SetStatus(DataRow sourceObj, MqCenCore.AssetBase targetObject)
        {
            try
            {
                // The column name used is the Status field's name. Matching is case-insensitive
                // through ToUpper, and only REPAIR and LOST set a status, so any other value adds
                // nothing.
                if (VNDataRow.ColumnExists(sourceObj, Asset.DtsFields.Status.Name))
                {
                    switch (VNDataRow.Get(sourceObj, Asset.DtsFields.Status.Name).ToUpper())
                    {
                        case "REPAIR":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.ForRepair);
                            break;
                        case "LOST":
                            targetObject.AdditionalData.Add(Asset.DtsFields.Status.Name, Asset.StatusLifeCycle.Lost);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Detailed);
            }
        }
    }
}
