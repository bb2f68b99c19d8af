/*
 * Carries a list of additional field names plus an output folder path and file name.
 */
using System.Collections.Generic;

namespace RecordImporter
{
    public class ExtDataConversionParams
    {
        public IList<string> AdditionalFields { get; set; }
        public string OutputFolderPath { get; set; }
        public string OutputFileName { get; set; }
    }
}
