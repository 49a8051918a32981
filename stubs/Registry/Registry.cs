// Stand-in for the Windows registry on systems other than Windows: keys are folders and values
// are files under the user's local data folder (registry-stand-in/HIVE/KEY/...). It holds the
// members the program calls, and binary values only.
namespace Microsoft.Win32;

public enum RegistryValueKind { Unknown = 0, String = 1, Binary = 3 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(Root, "HKEY_CURRENT_USER"));

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry-stand-in");

    /// <summary>
    /// Null when the key is missing; the default when the key holds no such value.
    /// </summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        using RegistryKey? key = new RegistryKey(Root).OpenSubKey(keyName);
        return key is null ? null : key.GetValue(valueName) ?? defaultValue;
    }
}

public sealed class RegistryKey : IDisposable
{
    private readonly string folder;

    internal RegistryKey(string folder) => this.folder = folder;

    private string PathOf(string name) => Path.Combine(folder, Path.Combine(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)));

    public RegistryKey? OpenSubKey(string name) => Directory.Exists(PathOf(name)) ? new RegistryKey(PathOf(name)) : null;

    public RegistryKey CreateSubKey(string subkey)
    {
        Directory.CreateDirectory(PathOf(subkey));
        return new RegistryKey(PathOf(subkey));
    }

    public object? GetValue(string? name) => File.Exists(ValuePath(name)) ? File.ReadAllBytes(ValuePath(name)) : null;

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        if (valueKind != RegistryValueKind.Binary || value is not byte[] bytes)
            throw new NotSupportedException("The registry stand-in holds binary values only.");
        File.WriteAllBytes(ValuePath(name), bytes);
    }

    private string ValuePath(string? name) => Path.Combine(folder, string.IsNullOrEmpty(name) ? "(default).value" : name + ".value");

    public void Dispose() { }
}
