using System;
using System.Collections.Generic;

using MqCenCore;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>
    /// A record to find: the key to match in the fields searched (the view's search fields when
    /// none), an extra SQL condition, and the layout whose fields to give back.
    /// </summary>
    public class FindDtsRecordRequest
    {
        public int ViewID { get; set; }
        public int[] SearchInFields { get; set; }
        public string MatchKey { get; set; }
        public string AdditionalWhere { get; set; }
        public int LayoutID { get; set; }
        public bool GetChoiceFieldValueAsID { get; set; }
    }

    public class DTSRecordRequest
    {
        public int RecordID { get; set; }
        public List<int> FieldsToGet { get; set; }
    }

    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public string UserID { get; set; }
        public int[] RecordIDs { get; set; }
    }

    /// <summary>
    /// Assets named by serial number or asset tag, to check in (1), out (2) or send for repair (3).
    /// </summary>
    public class DTSAssetsRequest
    {
        public string Project { get; set; }
        public string UserID { get; set; }
        public int CheckOption { get; set; }
        public List<string> Values { get; set; }
        public int DoApply { get; set; }
        public int AllowAssign { get; set; }
        public int ViewID { get; set; }
        public int AllocatedTo { get; set; }
    }

    public class DeviceMonitorRequest
    {
        public string Device { get; set; }
        public string User { get; set; }
        public decimal LocationLatitude { get; set; }
        public decimal LocationLongitude { get; set; }
    }

    public class GetDataRequest
    {
        public string ProjID { get; set; }
        public string Srch { get; set; }
        public int[] SrchFlds { get; set; }
        public int ViewID { get; set; }
    }

    public class ListParam
    {
        public string Val { get; set; }
    }

    /// <summary>
    /// A list of a project's records: the query, layout and sort, the field-name template and the
    /// values of the query's parameters.
    /// </summary>
    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int FieldTemplate { get; set; }
        public List<ListParam> Params { get; set; }

        public override string ToString()
        {
            return "QueryID=" + QueryID + ", LayoutID=" + LayoutID + ", SortID=" + SortID + ", FieldTemplate=" + FieldTemplate
                + (Params == null ? "" : ", Params=" + String.Join(";", Params.ConvertAll(p => p.Val)));
        }
    }

    public class GetListForDtsFieldRequest
    {
        public int FieldID { get; set; }
        public int DtsRecordID { get; set; }

        public override string ToString()
        {
            return "FieldID=" + FieldID + ", DtsRecordID=" + DtsRecordID;
        }
    }

    /// <summary>
    /// Assets to add: the values they share, and one line of UniqueFieldVals per asset with the
    /// values of UniqueFields (comma separated).
    /// </summary>
    public class AddAssetItems
    {
        public List<FieldValue> CommonFieldVals { get; set; }
        public int[] UniqueFields { get; set; }
        public string UniqueFieldVals { get; set; }
    }

    /// <summary>
    /// A saved query as the view's query editor sends and shows it.
    /// </summary>
    public class QueryDetails
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsGlobal { get; set; }
        public List<ConditionExpression> Conditions { get; set; }
        public bool ConditionsCanBeModified { get; set; }
        public string ConditionsStr { get; set; }
        public int DefaultSort { get; set; }
        public int DefaultLayout { get; set; }
        public int ViewID { get; set; }
    }

    public class SecuredObjDetails
    {
        public string Group { get; set; }
    }

    public class ChoiceInfoRequest
    {
        public int ProjID { get; set; }
        public int FieldID { get; set; }
        public string ChoiceName { get; set; }
        public int ChoiceID { get; set; }
    }

    public class BusinessRule
    {
        public string ProjectID { get; set; }
        public int RuleID { get; set; }
    }

    public class BusinessRuleDtsRecord
    {
        public BusinessRule BusinessRule { get; set; }
        public int DtsRecordID { get; set; }
    }

    public class FileOperation
    {
        public int TargetSystem { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
    }
}
