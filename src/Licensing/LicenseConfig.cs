/*
 * Holds the license server's base URL as a compile-time constant.
 */
namespace Licensing;

internal static class LicenseConfig
{
    internal const string LicenseServerUrl = "https://license-server.example";
}
