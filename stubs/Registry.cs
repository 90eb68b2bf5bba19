/*
 * Stand-in for the Windows registry, compiled into Core only when building off Windows, where
 * Microsoft.Win32.Registry.CurrentUser is null. It is file-backed: each key is a folder and its
 * values are lines "name=value" in the file values.txt of that folder. The root folder is the one
 * named by the environment variable TELLEREX_REGISTRY_ROOT, else a folder under
 * LocalApplicationData. Only the members that WindowsIntegration calls exist.
 */
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey CurrentUser
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("TELLEREX_REGISTRY_ROOT");
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TelleRexRegistry");
            return new RegistryKey(Path.Combine(root, "HKEY_CURRENT_USER"));
        }
    }
}

internal sealed class RegistryKey(string folder) : IDisposable
{
    private string ValuesFile => Path.Combine(folder, "values.txt");

    private string SubFolder(string name) => Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));

    public RegistryKey CreateSubKey(string name)
    {
        var sub = SubFolder(name);
        Directory.CreateDirectory(sub);
        return new RegistryKey(sub);
    }

    public RegistryKey? OpenSubKey(string name)
    {
        var sub = SubFolder(name);
        return Directory.Exists(sub) ? new RegistryKey(sub) : null;
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var sub = SubFolder(name);
        if (Directory.Exists(sub))
            Directory.Delete(sub, recursive: true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException("Subkey does not exist: " + name);
    }

    public void SetValue(string name, object value)
    {
        var values = ReadValues();
        values[name] = Convert.ToString(value) ?? "";
        File.WriteAllLines(ValuesFile, values.Select(v => v.Key + "=" + v.Value));
    }

    public object? GetValue(string name) => ReadValues().TryGetValue(name, out var v) ? v : null;

    private Dictionary<string, string> ReadValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(ValuesFile))
            foreach (var line in File.ReadAllLines(ValuesFile))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) values[line[..eq]] = line[(eq + 1)..];
            }
        return values;
    }

    public void Dispose() { }
}
