/*
 * Tracks where an interrupted import stopped so that a rerun can skip pages that were already
 * stored. The constructor takes a snapshot of the rule record's last-imported item and the time
 * that field last changed. LastImportFullyCompleted compares the most recent import activity in
 * the record's history with the current time. IsPageAlreadyProcessed compares a page's last item
 * against the snapshot. SetResumePoint and ClearResumePoint only add values to a caller's
 * FieldValueCollection, so nothing is stored until the caller saves, and the snapshot stays the
 * same until a new instance is built.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;

namespace RecordImporter
{
    public partial class ImportContinuation
    {
        private ImportRule _importRule;
        /// <summary>
        /// Snapshot taken once in the constructor; SetResumePoint and ClearResumePoint do not
        /// change it.
        /// </summary>
        private string _lastImportedItem;
        private DateTime _lastImportedTimestamp;
        private DateTime _lastFullRun = DateTime.MinValue;

        public ImportContinuation(ImportRule importRule, VNProject projectImportedTo)
        {
            _importRule = importRule;
            _projectImportedTo = projectImportedTo;
            _lastImportedItem = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem);

            // The last history change of the field gives the time the item was stored, or MinValue
            // when the field has never changed.
            DtsRecHistoryChange change = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.LastImportedItem);
            if (change != null)
            {
                _lastImportedTimestamp = change.TimeStamp;
            }
            else
            {
                _lastImportedTimestamp = DateTime.MinValue;
            }
        }

        public string LastImportedItemInDB
        {
            get
            {
                return _lastImportedItem;
            }
        }

        public DateTime LastImportedTimestamp
        {
            get
            {
                return _lastImportedTimestamp;
            }
        }

        /// <summary>
        /// An empty resume point counts as finished; otherwise the import counts as unfinished once
        /// more than 60 minutes have passed since the most recent import activity. Example:
        /// activity at 09:00 checked at 10:30 gives 90 minutes and false, while a check at 09:45
        /// gives 45 minutes and true.
        /// </summary>
        public bool LastImportFullyCompleted()
        {
            int minutesForLogEntryToExist = 60;
            bool importCompleted = true;

            if (string.IsNullOrEmpty(LastImportedItemInDB))
            {
                importCompleted = true;
            }
            else
            {
                // With no history this is DateTime.MinValue, so the span is huge and the result is
                // false.
                DateTime importTS = GetMostRecentImportTimestamp();
                TimeSpan ts = DateTime.Now.Subtract(importTS);
                if (ts.TotalMinutes > minutesForLogEntryToExist)
                {
                    importCompleted = false;
                }
                else
                {
                    importCompleted = true;
                }
            }
            return importCompleted;
        }

        /// <summary>
        /// True means the page can be skipped; an empty page item or an empty resume point gives
        /// false, and an exception is logged and returns the value set up to that point.
        /// </summary>
        public bool IsPageAlreadyProcessed(string lastItemInCurrentPage, ProgressOfItemsProcessed importProgress)
        {
            bool pageProcessed = false;

            try
            {
                if (!string.IsNullOrEmpty(lastItemInCurrentPage))
                {
                    if (!string.IsNullOrEmpty(LastImportedItemInDB))
                    {
                        // String.CompareTo uses the current culture's text order, not numeric
                        // order. Example: with a stored item "E0500", a page ending "E0420"
                        // compares below it and is skipped, while a page ending "E0610" is
                        // processed.
                        if (lastItemInCurrentPage.CompareTo(LastImportedItemInDB) <= 0)
                        {
                            pageProcessed = true;
                            _importRule.Logger.LogInformation("The last sync was not complete. Skipping the current page of the import " +
                                "until reaching item: " + LastImportedItemInDB + " , which was the last item sync'ed in the database. " +
                                "The last item in this current page to sync is " + lastItemInCurrentPage +
                                ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed +
                                " , for Tenant ID:" + _importRule.TenantID, MqEventLog.EventLogLevel.Detailed);
                        }
                        else
                        {
                            _importRule.Logger.LogInformation("The last sync was not complete and we now have found a page to process " +
                                " (last item in this page: " + lastItemInCurrentPage + " vs the last item sync'ed in the database: " + LastImportedItemInDB +
                                ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed +
                                " , for Tenant ID:" + _importRule.TenantID, MqEventLog.EventLogLevel.Detailed);
                        }
                    }
                }
                else
                {
                    _importRule.Logger.LogInformation("We did not get a valid ID for the last item in this page. Chewck with development. The last item sync'ed in the database: " + LastImportedItemInDB +
                                ".\nCurrent query page: " + importProgress.CurrentPage + ".\nTotal processed so far: " + importProgress.TotalProcessed +
                                " , for Tenant ID:" + _importRule.TenantID, MqEventLog.EventLogLevel.Basic);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return pageProcessed;
        }

        /// <summary>
        /// LastRun is moved back to the last completed import's time only when LastRun is later; an
        /// equal or later completed time leaves it as it is.
        /// </summary>
        private void ResetLastRunTime()
        {
            DateTime lastSyncTimestamp = GetLastCompletedImportTS();

            if (lastSyncTimestamp < _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun))
            {
                FieldValueCollection saveFlds = _importRule.DtsRecord.FieldValuesToSave();
                saveFlds.Add(ConfigurationItem.DtsFields.LastRun, lastSyncTimestamp);
                _importRule.DtsRecord.Update(saveFlds, false);
                MqEventLog.LogInformation("Resetting the last run of the import for Tenant " + 
                    _importRule.TenantID + " to " + lastSyncTimestamp, MqEventLog.EventLogLevel.Basic);
            }
        }

        /// <summary>
        /// Computes the value only while the cache still holds DateTime.MinValue; it stays
        /// DateTime.MinValue while the rule has no successful completed run.
        /// </summary>
        public DateTime GetLastCompletedImportTS()
        {
            if (_lastFullRun == DateTime.MinValue)
            {
                _lastFullRun = _importRule.GetLastCompletedImportTS(_projectImportedTo, true);
            }
            return _lastFullRun;
        }


        /// <summary>
        /// Only adds to the caller's collection; a null or empty item adds nothing, so the stored
        /// value stays as it was once saved.
        /// </summary>
        public void SetResumePoint(string lastItemImported, FieldValueCollection saveFlds)
        {
            if (!string.IsNullOrEmpty(lastItemImported))
                saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, lastItemImported);
        }

        /// <summary>
        /// Once saved, the empty string gives the next instance an empty LastImportedItemInDB, so
        /// LastImportFullyCompleted returns true and IsPageAlreadyProcessed skips no page.
        /// </summary>
        public void ClearResumePoint(FieldValueCollection saveFlds)
        {
            saveFlds.Add(ConfigurationItem.DtsFields.LastImportedItem, "");
        }
        
        /// <summary>
        /// With information in the daily report log, this function gets the date and time of
        /// the last time data was sync'ed from Microsoft Graph.
        /// If there's no record of an import, then 01/01/0001 12:00:00 AM will be returned.
        /// </summary>
        /// <returns></returns>
        private DateTime GetMostRecentImportTimestamp()
        {
            // Keeps the latest of up to three timestamps: the last change to each of the two
            // total-processed fields and, for Property-template projects, the last asset record
            // imported.
            DateTime importTS = DateTime.MinValue;

            try
            {
                DtsRecHistoryChange lastTotalProcessedLog = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed);
                if (lastTotalProcessedLog != null)
                {
                    importTS = lastTotalProcessedLog.TimeStamp;
                }
                lastTotalProcessedLog = _importRule.DtsRecord.History.LastChange(ConfigurationItem.DtsFields.Total_Processed2);
                if (lastTotalProcessedLog != null)
                {
                    if (lastTotalProcessedLog.TimeStamp > importTS)
                    {
                        importTS = lastTotalProcessedLog.TimeStamp;
                    }
                }

                if(_projectImportedTo.TemplateID == VNProject.ProjTemplate.Property)
                {
                    DateTime lastImportedTimestamp_Asset = _importRule.LastTSRecordImported_Assets(_projectImportedTo);
                    if(lastImportedTimestamp_Asset > importTS)
                    {
                        importTS = lastImportedTimestamp_Asset;
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception leaves the latest timestamp found before it.
                MqEventLog.LogError(ex);
            }

            return importTS;
        }
    }
}
