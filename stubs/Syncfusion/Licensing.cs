// Stands in for Syncfusion's library (Syncfusion.Licensing). A plain stand-in: nothing here needs a
// licence, so registering one does nothing.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey) { }
}
