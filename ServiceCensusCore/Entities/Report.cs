namespace Entities.Report.ReportRequest
{
    /// <summary>
    /// A report to run: the values of its parameters.
    /// </summary>
    public class ReportDetails
    {
        public MqCenCore.ReportParameters RptParams { get; set; }
    }
}
