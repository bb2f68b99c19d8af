using System.Linq;

using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;

namespace ServiceCensusCore
{
    /// <summary>
    /// Finds a project's records by where they are.
    /// </summary>
    public class VNIssueFinder
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public VNIssueFinder(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        /// <summary>
        /// The IDs of the records whose Location is the one asked for (its name or ID);
        /// NOT_FOUND when the project has no such location.
        /// </summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            OperationResult<FindIdResponse> result = new OperationResult<FindIdResponse> { Data = new FindIdResponse() };
            CyneZo.Field location = _project.Fields.GetField(Asset.DtsFields.Location);
            if (location == null || location.ConvertToChoiceIDIfNeeded(request.Location) == CyneZo.ChoiceTable.ID_NotFound)
            {
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.NOT_FOUND, "Location " + request.Location + " not found.");
                return result;
            }
            result.Data.IdCollection = _project.Records.GetIDs(0, new[] { location.ID }, request.Location).ToList();
            result.Result = true;
            return result;
        }
    }
}
