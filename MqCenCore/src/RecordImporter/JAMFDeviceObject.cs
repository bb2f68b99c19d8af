/*
 * Plain data holder for one JAMF mobile device. Its snake_case property names match the JSON keys,
 * so Json.NET maps them without attributes, and RootDevicesList deserializes mobile_devices into a
 * list of these.
 */
using Newtonsoft.Json;
using MqCenCore;
using MqUtilsNET;

public class JAMFDeviceObject
{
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
}
