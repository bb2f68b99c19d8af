using System;
using System.Collections.Generic;

namespace Entities.Request
{
    /// <summary>
    /// Records of a project to find by their Location (the location's name or ID).
    /// </summary>
    public class FindIdRequest
    {
        public string ProjectName { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// Not OK, with the reasons in Messages, when the project or the location is missing.
        /// </summary>
        public ValidationResult Validate()
        {
            List<string> messages = new List<string>();
            if (String.IsNullOrEmpty(ProjectName))
                messages.Add("ProjectName is required.");
            if (String.IsNullOrEmpty(Location))
                messages.Add("Location is required.");
            return new ValidationResult { IsOk = messages.Count == 0, Messages = String.Join(" ", messages) };
        }
    }

    public class ValidationResult
    {
        public bool IsOk { get; set; }
        public string Messages { get; set; }
    }
}
