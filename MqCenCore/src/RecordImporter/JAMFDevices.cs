/*
 * Parses a JSON text of mobile devices into two lists. ListO holds the objects read from the
 * mobile_devices property, and List holds JAMFDevice copies built from them. Parsing happens once
 * in the constructor, and GetOriginalString returns the raw text even when parsing fails.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    public class JAMFDevices
    {
        /// <summary>
        /// Kept unchanged so callers can read the exact text that was parsed.
        /// </summary>
        readonly string originalString;
        public List<JAMFDeviceObject> ListO { get; private set; }


        public List<JAMFDevice> List { get; private set; }

        public JAMFDevices(string result)
        {
            originalString = result;
            Process(originalString);
        }

        private void Process(string devices)
        {
            try
            {
                // Empty text, a parse error or a missing mobile_devices property leave List null,
                // and errors are only logged.
                if (!String.IsNullOrEmpty(devices))
                {
                    RootDevicesList devicesList = JsonConvert.DeserializeObject<RootDevicesList>(devices);
                    ListO = devicesList.mobile_devices;
                    if (ListO != null)
                    {
                        List = clone(ListO);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Copies every field, both modelDisplay and model_display included, into one new
        /// JAMFDevice per entry, keeping the order.
        /// </summary>
        private List<JAMFDevice> clone(List<JAMFDeviceObject> listO)
        {
            List<JAMFDevice> toReturn = new List<JAMFDevice>();
            foreach (JAMFDeviceObject res in listO)
            {
                JAMFDevice device = new JAMFDevice();
                device.id = res.id;
                device.name = res.name;
                device.device_name = res.device_name;
                device.udid = res.udid;
                device.serial_number = res.serial_number;
                device.phone_number = res.phone_number;
                device.wifi_mac_address = res.wifi_mac_address;
                device.managed = res.managed;
                device.supervised = res.supervised;
                device.model = res.model;
                device.model_identifier = res.model_identifier;
                device.modelDisplay = res.modelDisplay;
                device.model_display = res.model_display;
                device.username= res.username;

                toReturn.Add(device);

            }

            return toReturn;
        }
        public string GetOriginalString()
        {
            return originalString;
        }


    }
}
