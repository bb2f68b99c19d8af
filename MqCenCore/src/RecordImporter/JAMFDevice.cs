/*
 * Holds one JAMF mobile device's values, with lower-case snake_case property names, and ties it to
 * an asset project and an import rule. The full constructor takes the session from the project, so
 * it needs a non-null project; the empty constructor leaves all of these unset.
 */
using MqCenCore;
using MqUtilsNET;


public partial class JAMFDevice
{
    private ImportRule _importRule;
    private MqCensusSessionCore _session;
    public int id { get; set; }
    public string name { get; set; }
    public string device_name { get; set; }
    public string udid { get; set; }
    public string serial_number { get; set; }
    public string phone_number { get; set; }
    public string wifi_mac_address { get; set; }
    public bool managed { get; set; }
    public bool supervised { get; set; }
    public string model { get; set; }
    public string model_identifier { get; set; }
    public string modelDisplay { get; set; }
    public string model_display { get; set; }
    public string username { get; set; }

    public JAMFDevice(VNProject assetProject, ImportRule importRule)
    {
        // Must be assigned before the next line, which reads the session from it.
        this._assetProject = assetProject;
        this._session = this._assetProject.Session;
        this._importRule = importRule;
    }

    public JAMFDevice()
    {

    }

    private ImportRule ImportRule
    {
        get { return this._importRule; }
        set { this._importRule = value; }
    }

}
