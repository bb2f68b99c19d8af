/*
 * Drives a paged import of external entities into a project, with a pluggable converter doing the
 * source-specific work. Import calls BeforeStartImport once. Then, for each page the converter
 * returns, it runs BeforePageImport, ImportPage and AfterPageImport, and it ends with
 * AfterFinishImport. Progress carries the shared counters (current page, page size, total
 * processed, last item ID) between these steps. At each page end they are copied into the import
 * rule and saved, together with a resume point when continuation is enabled. A MaxToProcess of
 * zero means no limit; otherwise both the item checks and the page checks compare the running
 * total against it to stop early.
 */
namespace RecordImporter
{
    using MqCenCore;
    using MqUtilsNET;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CyneZo;
    using Exception = System.Exception;

    public partial class ImportProcess<S, T, U>
    {
        public ImportRule RuleDefinition { get; set; }

        public ProgressOfItemsProcessed Progress { get; set; }

        public ImportContinuation ImportContinuation { get; set; }

        public IExternalEntityConverter<S, T, U> Converter { get; set; }

        public ImportProcessParameters Parameters { get; set; }

        /// <summary>
        /// Timing sections are opened with Start and closed with Stop in pairs around the main
        /// steps; Finish is reached only when Import completes without an exception.
        /// </summary>
        public Profiler _profiler;

        /// <summary>
        /// The continuation is built from the same rule and project, so its resume point belongs to
        /// this rule. When the caller leaves ImportNewItemsAndSync as Not_Set, the rule's own
        /// setting is copied into the parameters.
        /// </summary>
        public ImportProcess(VNProject importToProject, ImportRule ruleDefinition, ImportProcessParameters parameters)
        {
            Progress = new ProgressOfItemsProcessed();
            Progress.StartTime = DateTime.Now;
            _importToProject = importToProject;
            this.ImportContinuation = new ImportContinuation(ruleDefinition, importToProject);
            this.RuleDefinition = ruleDefinition;
            this.Parameters = parameters;
            if (parameters.ImportNewItemsAndSync == ImportRule.ImportNewItemsAndSyncEnum.Not_Set)
            {
                parameters.ImportNewItemsAndSync = (ImportRule.ImportNewItemsAndSyncEnum)ruleDefinition.ImportNewItemsAndSync;
            }
            _profiler = new Profiler(false);
        }

        /// <summary>
        /// Prepares a run and returns whether it may go on; false means the converter refused, and
        /// Import then does nothing else. Logs are archived and committed on both outcomes.
        /// </summary>
        public bool BeforeStartImport(IExternalEntityConverter<S, T, U> converter)
        {
            bool retVal = false;
            _profiler.Start("BeforeStartImport");
            this.Converter = converter;
            // Resetting starts the counters from zero; otherwise the total stored in the rule
            // carries on, so MaxToProcess can span several runs.
            if (this.Parameters.ResetCountersOnStart)
            {
                this.RuleDefinition.InitializeImport();
            }

            string logMessage = DateTime.Now + ": Starting to synchronize";


            if (!string.IsNullOrEmpty(Parameters.FirstLogHeader))
            {
                logMessage = logMessage + ":: " + Parameters.FirstLogHeader;
            }


            this.RuleDefinition.Logger.LogInformation(logMessage);

            if (converter.BeforeStartImport(this))
            {
                // Progress is replaced here, so the page number and page size restart from 1 and
                // the converter's PageSize rather than from any earlier state.
                this.Progress = new ProgressOfItemsProcessed
                {
                    CurrentPage = 1,
                    PageSize = converter.PageSize,
                };

                if (this.Parameters.ResetCountersOnStart)
                {
                    this.Progress.TotalProcessed = 0;
                }
                else
                {
                    this.Progress.TotalProcessed = this.RuleDefinition.TotalProcessed;
                }

                //Let's guess the total (Program's Estimate)
                int estimatedTotal = Parameters.EstimatedTotalToProcess;

                // A zero estimate from the caller is replaced by a guess. The default is 5000. For
                // the census asset project it is 1 for a single-item import, 5 for
                // new-entities-only, or else the count of records whose integration source is this
                // rule. For other projects it is the stored total for log 1 or 2, and any other
                // log number keeps 5000.
                if (estimatedTotal == 0)
                {
                    estimatedTotal = 5000;

                    if (_importToProject.TemplateID == VNProject.ProjTemplate._15_Census_Assets)
                    {
                        //Now let's check the project.
                        if (!String.IsNullOrEmpty(Parameters.ImportItemOnly))
                        {
                            estimatedTotal = 1;
                        }
                        else if (Parameters.QueryNewEntitiesOnly)
                        { 
                            estimatedTotal = 5; 
                        }
                        else
                        {
SQLStatementBuilder countSB = new SQLStatementBuilder();
countSB.AddEqualCondition(Asset.DtsFields.IntegrationSource, RuleDefinition.ID);
estimatedTotal = this._importToProject.Records.GetCount(countSB);
                        }
                    }
                    else
                    {
                        switch (Parameters.LogNumber)
                        {
                            case 1:
                                estimatedTotal = RuleDefinition.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed);
                                break;
                            case 2:
                                estimatedTotal = RuleDefinition.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                                break;
                        }
                    }

                }

                // Estimates of 0 or 1 are not stored, so a single-item import (estimate 1) leaves
                // TotalEstimated at its default.
                if (estimatedTotal > 1)
                {
                    this.Progress.TotalEstimated = estimatedTotal;
                }

                retVal = true;
            }
            else
            {
                RuleDefinition.Logger.LogInformation("Aborting the import. Converter returned false on BeforeStartImport.");
            }

            // Both log fields are checked on every start, whether accepted or not, before the log
            // is committed.
            ArchiveLogs();

            RuleDefinition.CommitLog(this.Parameters.LogNumber);
            _profiler.Stop();
            return retVal;
        }

        private void ArchiveLogs()
        {

            DtsField_Log logField = new DtsField_Log(RuleDefinition.DtsRecord.Project.Fields.GetField(ConfigurationItem.DtsFields.Log));
            logField.MoveToFileIfNeeded(RuleDefinition.DtsRecord);

            DtsField_Log logField2 = new DtsField_Log(RuleDefinition.DtsRecord.Project.Fields.GetField(ConfigurationItem.DtsFields.Log2));
            logField2.MoveToFileIfNeeded(RuleDefinition.DtsRecord);
        }

        /// <summary>
        /// Gate before each item: a MaxToProcess of 0 lets everything through; otherwise the item
        /// goes ahead while the running total has not passed the limit.
        /// </summary>
        private bool BeforeImportOneEntity(S itemToImport)
        {
            bool retVal = false;

            if (this.Progress.TotalProcessed <= this.RuleDefinition.MaxToProcess || this.RuleDefinition.MaxToProcess == 0)
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Counts every item that passed the gate, whether it was imported, rejected by ValidateAdd
        /// or failed. It returns false to stop the page once the incremented total is above
        /// MaxToProcess. An empty ID leaves LastItemProcessed, and so the resume point, on the last
        /// item that produced one.
        /// </summary>
        private bool AfterImportOneEntity(string idOfItem)
        {
            bool retVal = true;
            _profiler.Start("AfterImportOneEntity");
            this.Progress.TotalProcessed += 1;
            MqUtilsNET.MqEventLog.LogInformationDebug("AfterImportingOneEntity:" + idOfItem);
            if (!string.IsNullOrEmpty(idOfItem))
            {
                this.Progress.LastItemProcessed = idOfItem;
            }

            if (this.Progress.TotalProcessed <= this.RuleDefinition.MaxToProcess || this.RuleDefinition.MaxToProcess == 0)
            {
                retVal = true;
            }
            else
            {
                retVal = false;
                RuleDefinition.Logger.LogInformation("Exiting the import because there's a limit of " + RuleDefinition.MaxToProcess);
            }
            _profiler.Stop();
            return retVal;
        }

        /// <summary>
        /// Returns false to skip a page whose last item the continuation already records as
        /// processed; this only happens with UseImportContinuation and a non-empty ID.
        /// </summary>
        public bool BeforePageImport(string lastItemInCurrentPage)
        {
            bool shouldIImportThisPage = true;

            this.RuleDefinition.Logger.LogInformation("Before Importing Page " + this.Progress.CurrentPage + ". The last item in this page is: " + lastItemInCurrentPage, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);

            if (this.Parameters.UseImportContinuation)
            {
                if (!String.IsNullOrEmpty(lastItemInCurrentPage))
                {
                    shouldIImportThisPage = !ImportContinuation.IsPageAlreadyProcessed(lastItemInCurrentPage, this.Progress);
                    if (!shouldIImportThisPage)
                    {
                        //We set it so we can later compare when not processing properly.
                        this.Progress.LastItemProcessed = lastItemInCurrentPage;
                        // A skipped page still counts as a full page (PageSize 100 and
                        // TotalProcessed 200 give 300), so the totals and MaxToProcess stay in
                        // step with a run that imported it.
                        this.Progress.TotalProcessed += this.Progress.PageSize;
                    }
                }
            }

            return shouldIImportThisPage;
        }

        /// <summary>
        /// Imports each non-null item in order. ValidateAdd must accept the item before ImportOne
        /// runs, and the ID comes from the created object through GetCommonID. The loop stops early
        /// when AfterImportOneEntity reports the limit.
        /// </summary>
        public void ImportPage(IList<S> entitiesToImport)
        {
            try
            {
                if (entitiesToImport != null
                    && entitiesToImport.Count > 0)
                {
                    foreach (var itemToImport in entitiesToImport)
                    {
                        if (itemToImport != null && BeforeImportOneEntity(itemToImport))
                        {
                            var importedID = "";
                            try
                            {
                                if (Converter.ValidateAdd(itemToImport, this))
                                {
                                    T createdObject = Converter.ImportOne(itemToImport, this);

                                    if (createdObject != null)
                                    {
                                        importedID = Converter.GetCommonID(createdObject);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed item is logged and counted, and the rest of the page
                                // is still imported; its empty ID leaves the resume point.
                                MqUtilsNET.MqEventLog.LogError(ex);
                            }
                            if (!AfterImportOneEntity(importedID))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside an item's import ends the rest of the page, but the page
                // is still finished and saved by the caller.
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Shared page-end step: it saves the resume point, advances the page, copies the total
        /// into the rule, and writes progress and log into saveFlds. It returns false when a
        /// MaxToProcess above 0 is reached; an exception is logged and the current result is
        /// returned.
        /// </summary>
        private bool AfterPageImport_Common(FieldValueCollection saveFlds, bool importIsFinished)
        {
            bool retVal = true;
            try
            {
                // Callers may pass null; a fresh value collection from the import/export
                // configuration project is then used.
                if (saveFlds == null)
                {
                    saveFlds = _importToProject.Session.Projects.Get(VNProject.ProjTemplate._28_Config_Import_Export).FieldValuesToSave();
                }

                if (this.Parameters.UseImportContinuation)
                {
                    // A finished import clears the resume point, so the next run starts from the
                    // beginning; otherwise the last item ID becomes the resume point unless the
                    // continuation already has it.
                    if (importIsFinished)
                    {
                        this.RuleDefinition.Logger.LogInformation("Import is finished (" + Parameters.FirstLogHeader + ")");
                        this.ImportContinuation.ClearResumePoint(saveFlds);
                    }
                    else
                    {
                        this.RuleDefinition.Logger.LogInformation("Is this page already processed? the last item processed: " + Progress.LastItemProcessed, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
                        //It's possible that we already logged the last ID from the last page. This could happen because we don't... re-process the whole list to get the ID.

                        if (ImportContinuation.IsPageAlreadyProcessed(Progress.LastItemProcessed, Progress) == false)
                        {
                            this.RuleDefinition.Logger.LogInformation("\nNow saving the last item processed: " + Progress.LastItemProcessed, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
                            ImportContinuation.SetResumePoint(Progress.LastItemProcessed, saveFlds);
                        }
                    }
                }


                this.Progress.CurrentPage += 1;
                this.RuleDefinition.TotalProcessed = this.Progress.TotalProcessed;
                this.RuleDefinition.SetImportProgressFields(saveFlds, this.Parameters.LogNumber);
                // With MaxToProcess 50, the import stops at the end of the page where the total
                // reaches 50 or more.
                if (this.Progress.TotalProcessed >= this.RuleDefinition.MaxToProcess && this.RuleDefinition.MaxToProcess > 0)
                {
                    retVal = false;//typically there's a limit for testing. Let's not get all 2 million rows.
                    this.RuleDefinition.Logger.LogInformation("Exiting the import because there's a limit of " + RuleDefinition.MaxToProcess);
                }

                bool shouldIUpdateStatus = false;

                // For small test limits (1 to 99) with a log level above the warning-debug level,
                // status is reported after every page; otherwise Progress decides how often.
                if (this.RuleDefinition.Logger.CurrentLogLevel > MqEventLog.EventLogLevel.LogIfWarningDebugOrDetailedDebug && this.RuleDefinition.MaxToProcess > 0 && this.RuleDefinition.MaxToProcess < 100)
                {
                    shouldIUpdateStatus = true;
                }
                else
                {
                    shouldIUpdateStatus = this.Progress.ShouldUpdateStatus();
                }

                if (shouldIUpdateStatus)
                {
                    this.Progress.OnPageComplete(" ", this.RuleDefinition);
                }

                this.RuleDefinition.CommitLog(this.Parameters.LogNumber, saveFlds);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Writes the closing summary with the tenant and the total processed, appends the caller's
        /// entry, and commits the log.
        /// </summary>
        public void AfterFinishImport(string lastLogEntry)
        {
            string s = DateTime.Now + ": Finished importing " + Parameters.FirstLogHeader + ", from tenant/File:" + this.RuleDefinition.TenantID + ". Items processed: " + this.Progress.TotalProcessed + "\n";
            this.RuleDefinition.Logger.LogInformation(s + lastLogEntry);
            RuleDefinition.CommitLog(this.Parameters.LogNumber);
        }

        /// <summary>
        /// Looks up a record by the converter's external ID field. It returns null when nothing
        /// matches or the lookup throws, and it logs either case.
        /// </summary>
        public DtsRecord GetEntityWithExternalID(string externalID)
        {
            DtsRecord retVal = null;
            try
            {
                int externalFieldID = this.Converter.GetExternalIDField();
                retVal = _importToProject.Records.GetRecordWithAnyKey(externalID, externalFieldID);
                if (retVal == null)
                {
                    Field externalIDField = _importToProject.Fields.GetField(externalFieldID);
                    RuleDefinition.Logger.LogInformation("Could not find an existing asset with [" + externalIDField.Name + "] =" + externalID, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return retVal;
        }

        /// <summary>
        /// Matches first on the external ID, then on each unique field in the given order. Each
        /// lookup uses the value this import is about to save in that field, limited by
        /// additionalWhere to main-table fields, and the first hit wins. Field IDs the project does
        /// not know are skipped, and null means no match.
        /// </summary>
        public DtsRecord FindExistingMatchingEntity(string externalID, FieldValueCollection fieldsToSave, int[] uniqueFieldIDs, SQLStatementBuilder additionalWhere)
        {
            DtsRecord retVal = null;
            try
            {
                retVal = GetEntityWithExternalID(externalID);

                if (retVal == null)
                {
                    foreach (int uniqueFieldID in uniqueFieldIDs)
                    {
                        Field uniqueField = _importToProject.Fields.GetField(uniqueFieldID);
                        if (uniqueField != null)
                        {
                            string uniqueValue = fieldsToSave.GetValueS(uniqueField);
                            retVal = _importToProject.Records.GetRecordWithAnyKey_FieldsInMainTableOnly(uniqueValue, additionalWhere, uniqueField.ID);
                            if (retVal != null)
                            {
                                RuleDefinition.Logger.LogInformation("Found a match looking for an existing entity with value: " + uniqueValue + " in the field:" + uniqueField.Caption
                                    + " and additional Where: " + additionalWhere.WhereCondition + ". Found the record with ID:" + retVal.ID, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
                                break;
                            }

                            RuleDefinition.Logger.LogInformation("Could not find an existing entity with value: " + uniqueValue + " in the field:" + uniqueField.Caption
                                + " and additional Where: " + additionalWhere.WhereCondition, MqEventLog.EventLogLevel.LogIfErrorDebugOrDetailedDebug);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return retVal;
        }

        /// <summary>
        /// Lets the converter finish the page and reports whether another page follows: true only
        /// when the converter reports more data and the common step did not hit the limit. A false
        /// converter status is passed on as importIsFinished, which clears the resume point.
        /// </summary>
        public bool AfterPageImport(object source, ref U page, FieldValueCollection fieldsToSaveInConfigItem)
        {
            bool retVal = false;
            try
            {
                // The summary is formatted before the common step increments CurrentPage, so it
                // names the page just finished.
                string s = string.Format("{0}: Finished processing page #{1} ({2}), Total Processed: {3}",
                    DateTime.Now, Progress.CurrentPage, Parameters.FirstLogHeader, Progress.TotalProcessed);

                bool status = Converter.AfterPageImport(source, ref page);

                if (AfterPageImport_Common(fieldsToSaveInConfigItem, !status))
                {
                    if (status)
                    {
                        retVal = true;
                    }
                }

                this.RuleDefinition.Logger.LogInformation(s);

                this.RuleDefinition.CommitLog(this.Parameters.LogNumber);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return retVal;
        }

        /// <summary>
        /// Entry point: it does nothing unless source and page are non-null and BeforeStartImport
        /// succeeds. Each loop pass asks the converter for the next page and then runs the per-page
        /// steps; a false from AfterPageImport ends the loop.
        /// </summary>
        public void Import(object source, ref U page, IExternalEntityConverter<S, T, U> converter, FieldValueCollection fieldsToSaveInConfigItem)
        {
            try
            {
                if (source != null && page != null)
                {
                    if (BeforeStartImport(converter))
                    {

                        IList<S> nextPageToImport = null;
                        bool isMoreToProcess = true;

                        _profiler.Start("GetPageToImport");
                        // GetPageToImport is evaluated before isMoreToProcess, so the converter is
                        // asked for one more page after AfterPageImport returns false.
                        while (Converter.GetPageToImport(source, ref page, ref nextPageToImport) && isMoreToProcess)
                        {
                            _profiler.Stop();
                            // The page's last ID decides whether the page is skipped. Last throws
                            // on an empty page; the outer catch logs that and ends the import
                            // without AfterFinishImport.
                            if (this.BeforePageImport(Converter.GetCommonID(nextPageToImport.Last())))
                            {
                                ImportPage(nextPageToImport);
                            }
                            _profiler.Start("AfterPageImport");
                            // Null fields make the common step create its own collection. This
                            // runs even for a skipped page, so the counters, page number and
                            // resume point still move on.
                            if (AfterPageImport(source, ref page, null))
                            {
                                isMoreToProcess = true;
                            }
                            else
                            {
                                isMoreToProcess = false;
                            }
                            _profiler.Stop();
                        }

                        AfterFinishImport("");
                        _profiler.Finish();
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
