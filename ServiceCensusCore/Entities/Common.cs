using System.Collections.Generic;

using MqCenCore;

namespace Entities.Common
{
    public enum ErrorId
    {
        GENERIC,
        RECORD_UPDATE_FAILED,
        NOT_FOUND,
        MqCenException
    }

    /// <summary>
    /// One error of an operation: its kind and message, and the key it is about.
    /// </summary>
    public class ErrorCode
    {
        public ErrorId ErrorId { get; set; }
        public string ErrorMessage { get; set; }
        public string Key { get; set; }
        public string KeyName { get; set; }
    }

    /// <summary>
    /// What a service call gives back: whether it worked, its data and its errors.
    /// </summary>
    public class OperationResult<T>
    {
        public bool Result { get; set; }
        public T Data { get; set; }
        public IEnumerable<ErrorCode> ErrorCodes { get; set; }

        /// <summary>
        /// The result as JSON, as a controller action that returns it is written out.
        /// </summary>
        public override string ToString()
        {
            return MqUtilsNET.VNString.JSON_Serialize(this);
        }
    }

    public static class HelpersTools
    {
        /// <summary>
        /// A list of one error of the kind with the message.
        /// </summary>
        public static IEnumerable<ErrorCode> GetErrorCode(ErrorId id, string message)
        {
            return new List<ErrorCode> { new ErrorCode { ErrorId = id, ErrorMessage = message, Key = message, KeyName = id.ToString() } };
        }
    }

    public static class ErrorCodeCollection
    {
        /// <summary>
        /// A list of one generic error whose key and message are the key given.
        /// </summary>
        public static List<ErrorCode> NewList(string key)
        {
            return new List<ErrorCode> { new ErrorCode { ErrorId = ErrorId.GENERIC, ErrorMessage = key, Key = key, KeyName = key } };
        }
    }

    /// <summary>
    /// A record to add: its field values.
    /// </summary>
    public class DtsRecordAdd
    {
        public List<FieldValue> FieldValues { get; set; }
    }

    /// <summary>
    /// Records of a project (by name or ID) to update with the same field values.
    /// </summary>
    public class DTSRecordsRequest
    {
        public string ProjectID { get; set; }
        public List<int> RecordIDs { get; set; }
        public List<FieldValue> FieldValues { get; set; }
    }
}
