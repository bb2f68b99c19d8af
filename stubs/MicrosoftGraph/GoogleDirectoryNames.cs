// Stands in for the two Google Directory data classes that AzureAssetImporter.cs names in its
// using aliases (and never uses), until the Google Directory replacement (stubs/Google) is in the
// build; MqCenCore.csproj leaves this file out once that is there.
namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class Group
    {
    }

    public class User
    {
    }
}
