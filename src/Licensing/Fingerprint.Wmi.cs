using System.Management;

namespace Licensing;

internal static partial class Fingerprint
{
    /// <summary>
    /// The first non-blank value of the property over the instances of the WMI class, or null
    /// where WMI fails or is absent.
    /// </summary>
    private static string? QueryValue(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    string? value = item[propertyName]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
        }
        catch { }
        return null;
    }
}
