/*
 * Converts a JAMFComputers object into an asset according to the service chosen with setImportType
 * or the service property. Only the MobileDevices service copies data, putting the id into
 * ExternalID and copying the name. Any other service makes Convert return false without touching
 * the asset.
 */
using System;
using System.Data;
using System.Reflection;
using MqUtilsNET;
using MqCenCore;
using RecordImporter;

namespace RecordImporter
{
    class JAMFConverter
    {
        private MqCensusSessionCore _session;
        private ImportRule _importRule;

        /// <summary>
        /// Defaults to Computers, the first enum member, so Convert returns false until this is set
        /// to MobileDevices.
        /// </summary>
        public JAMFProvider.Services service { get; set; }
        public ImportRule ImportRule { get => _importRule; set => _importRule = value; }

        public JAMFConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
        }
       


        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
           
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        /// <summary>
        /// Passes the current service property through to the private overload.
        /// </summary>
        public  bool Convert(JAMFComputers sourceObj, AssetBase targetObject)
        {
            return Convert(sourceObj, targetObject,  service);
        }



        private bool Convert(JAMFComputers assetSrc, AssetBase assetToImport, JAMFProvider.Services service)
        {
            // Stays false for any other service, for a null source or target, or on an exception.
            // For example, with MobileDevices an id of 42 is stored as ExternalID "42" and the
            // result becomes true.
            bool resultSuccess = false;

            if (service == JAMFProvider.Services.MobileDevices)
            {
                try
                {
                    if (assetSrc != null && assetToImport != null)
                    {
                        MqEventLog.LogInformation("Converting: " + assetSrc);
                        assetToImport.ExternalID = assetSrc.id.ToString();
                        // copy data and needed changes
                        assetToImport.Name = assetSrc.name;
                        resultSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
            
            return resultSuccess; 
        }

        public bool ValidateAdd(JAMFComputers sourceObj)
        {
            return true;
        }
        public void setImportType(JAMFProvider.Services serviceR)
        {
            service = serviceR;
        }
    }
}
