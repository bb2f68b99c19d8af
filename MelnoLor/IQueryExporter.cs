using CyneZo;

namespace MelnoLor
{
    /// <summary>
    /// Runs one query rule and delivers its export files.
    /// </summary>
    interface IQueryExporter
    {
        void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log);
    }
}
