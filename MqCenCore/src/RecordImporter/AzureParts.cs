/*
 * Gives each of two partial importer classes a private asset-project field.
 */
using MqCenCore;

namespace RecordImporter
{
    public partial class AzureImporter
    {
        private VNProject _assetProject;
    }

    public partial class AzureAssetImporter
    {
        private VNProject _assetProject;
    }
}
