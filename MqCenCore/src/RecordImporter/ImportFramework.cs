/*
 * Shared parts of the record import. It declares the contracts that converters implement for
 * ImportProcess and for row-based imports, and a progress tracker that limits and formats log
 * lines. It also holds an enum of property value kinds and partial-class fields that give several
 * importers a project reference. IExternalEntityConverter pairs per-item methods with page methods
 * that pass the page U by ref.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Turns items of an outside system (S), got in pages (U), into records (T) for ImportProcess.
    /// </summary>
    public interface IExternalEntityConverter<S, T, U>
    {
        int PageSize { get; }
        FieldValueCollection AdditionalFieldValues { get; set; }
        bool BeforeStartImport(ImportProcess<S, T, U> importProcess);
        bool ValidateAdd(S sourceObj, ImportProcess<S, T, U> importProcess);
        T ImportOne(S sourceObj, ImportProcess<S, T, U> importProcess);
        bool FillSpecificData(S sourceObj, T targetObject);
        string GetCommonID(S sourceEntity);
        string GetCommonID(T targetEntity);
        int GetExternalIDField();
        /// <summary>
        /// Both page methods take the page by ref, so the converter can replace the page object
        /// between calls.
        /// </summary>
        bool AfterPageImport(object source, ref U page);
        bool GetPageToImport(object source, ref U page, ref IList<S> nextPageToImport);
    }

    /// <summary>
    /// Converts the values of imported rows (ImportToDataTableConverter, UserImportRule).
    /// </summary>
    public interface IImportRecordConverter
    {
        List<MappedField> RequiredMappedFields { get; }
        bool ConvertPropertiesInLowerLevels { get; }
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        bool ValidateAddDataRow<T>(T sourceObject);
    }

    /// <summary>
    /// Something that imports records by an import rule.
    /// </summary>
    public interface IRecordImporter
    {
    }

    /// <summary>
    /// How far an import has got: pages, items and the last item done.
    /// </summary>
    public class ProgressOfItemsProcessed
    {
        /// <summary>
        /// MinValue makes the first ShouldUpdateStatus call return true.
        /// </summary>
        private DateTime _lastStatus = DateTime.MinValue;

        public DateTime StartTime { get; set; } = DateTime.Now;
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }
        public int TotalEstimated { get; set; }
        public string LastItemProcessed { get; set; } = "";

        /// <summary>
        /// True at most once a minute.
        /// </summary>
        public bool ShouldUpdateStatus()
        {
            // Only OnPageComplete moves _lastStatus, so once a page is logged at minute 0 this
            // returns false until minute 1.
            return DateTime.Now - _lastStatus >= TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Logs the progress to the rule's log: items done, of the estimate, and the rate.
        /// </summary>
        public void OnPageComplete(string message, ImportRule rule)
        {
            _lastStatus = DateTime.Now;
            // The elapsed time is floored at one second (1/60 minute) so the rate never divides by
            // zero: 300 items in 30 seconds log as 600 a minute, and 50 items after 0.2 seconds as
            // 3000.
            double minutes = Math.Max((DateTime.Now - StartTime).TotalMinutes, 1.0 / 60);
            // With an estimate of 0 or less, the "of about" part is left out.
            string estimate = TotalEstimated > 0 ? " of about " + TotalEstimated : "";
            // message goes between the comma and the count with no spacing added.
            rule.Logger.LogInformation(DateTime.Now + ": page " + CurrentPage + "," + message + TotalProcessed + estimate
                + " processed (" + Math.Round(TotalProcessed / minutes) + " a minute). Last: " + LastItemProcessed);
        }
    }

    public partial class ImportProcess<S, T, U>
    {
        private VNProject _importToProject;
    }

    public partial class ImportContinuation
    {
        private VNProject _projectImportedTo;
    }

    public partial class AssetConverter<S, U>
    {
        protected VNProject _projectAssets;
        protected VNProject _project;
    }

    public partial class UserImportRule
    {
        private VNProject _projectUsers;

        /// <summary>
        /// Passes straight through to ImpRuleDefinition; nothing is cached here.
        /// </summary>
        public ScheduledTask ScheduledTask
        {
            get { return ImpRuleDefinition.ScheduledTask; }
        }

        public bool Enabled
        {
            get { return ImpRuleDefinition.Enabled; }
        }

        /// <summary>
        /// The save goes to the rule definition, which also holds the schedule and the enabled
        /// state read above.
        /// </summary>
        public void Save()
        {
            ImpRuleDefinition.Save();
        }
    }

    public partial class JAMFImporter
    {
        private VNProject _assetProject;
    }

    internal partial class JAMFAssetImporter
    {
        private VNProject _assetProject;
    }

    public partial class JAMFComputer
    {
        private VNProject _assetProject;
    }
}

namespace RecordImporter.Enums
{
    /// <summary>
    /// Unknown is the first member, so it is the enum's default (0).
    /// </summary>
    public enum PropertyValueType
    {
        Unknown,
        CollectionType,
        DateTimeType,
        IntegerType,
        StringType
    }
}

public partial class JAMFDevice
{
    /// <summary>
    /// Declared outside any namespace, so this partial belongs to a JAMFDevice in the global
    /// namespace.
    /// </summary>
    private MqCenCore.VNProject _assetProject;
}
