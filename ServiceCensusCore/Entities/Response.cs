using System.Collections.Generic;

namespace Entities.Response
{
    /// <summary>
    /// The IDs of the records found.
    /// </summary>
    public class FindIdResponse
    {
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}
