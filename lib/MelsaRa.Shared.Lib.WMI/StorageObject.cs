using System.Management;

namespace MelsaRa.Shared.Lib.WMI;

/// <summary>
/// One instance of a Windows Storage Management class (namespace root\Microsoft\Windows\Storage).
/// Values are read from the instance as WMI returned it.
/// </summary>
public abstract class StorageObject : IDisposable
{
    internal const string StorageNamespace = @"root\Microsoft\Windows\Storage";

    protected StorageObject(ManagementObject instance)
    {
        Instance = instance;
    }

    protected StorageObject(ManagementPath path)
        : this(Open(path))
    {
    }

    protected ManagementObject Instance { get; }

    protected T? Get<T>(string name)
    {
        var value = Instance[name];
        return value == null ? default : (T)value;
    }

    internal static IEnumerable<ManagementObject> Query(string className)
    {
        using var searcher = new ManagementObjectSearcher(StorageNamespace, $"SELECT * FROM {className}");
        foreach (ManagementObject instance in searcher.Get())
            yield return instance;
    }

    /// <summary>
    /// Calls a method of the instance; parameters the class does not define are left out.
    /// </summary>
    protected uint Invoke(string method, IReadOnlyDictionary<string, object> parameters, out ManagementBaseObject? result)
    {
        var inParams = Instance.GetMethodParameters(method);
        if (inParams != null)
        {
            foreach (var property in inParams.Properties)
            {
                if (parameters.TryGetValue(property.Name, out var value))
                    property.Value = value;
            }
        }
        result = Instance.InvokeMethod(method, inParams, null);
        return result?["ReturnValue"] is { } code ? Convert.ToUInt32(code) : 0;
    }

    private static ManagementObject Open(ManagementPath path)
    {
        // A reference from an association holds the relative path only.
        var full = new ManagementPath(path.Path) { NamespacePath = StorageNamespace };
        var instance = new ManagementObject(new ManagementScope(StorageNamespace), full, null);
        instance.Get();
        return instance;
    }

    public void Dispose()
    {
        Instance.Dispose();
        GC.SuppressFinalize(this);
    }
}
