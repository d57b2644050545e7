// Stand-in for the Syncfusion.Licensing package, which NuGet does not serve here.
// It keeps the key it is given; it validates nothing and unlocks nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        private static string licenseKey;

        public static void RegisterLicense(string key)
        {
            licenseKey = key;
        }
    }
}
