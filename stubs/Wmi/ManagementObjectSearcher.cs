/*
 * Stand-in for WMI (the machine's management service), which Mono's System.Management does not
 * implement. It answers "SELECT a,b FROM Class" from a JSON file that describes the device: class
 * name -> list of rows, each a property -> string, number, boolean or array of strings (arrays come
 * back as string[], as WMI gives them). The environment variable SOLRATIA_WMI_DEVICE_FILE names the
 * file; with none set, every class has no rows.
 */
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    public const string DeviceFileVariable = "SOLRATIA_WMI_DEVICE_FILE";

    private static readonly Regex QueryPattern = new(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString)
    {
        _query = queryString;
    }

    public ManagementObjectCollection Get()
    {
        var match = QueryPattern.Match(_query);
        if (!match.Success)
            throw new ArgumentException("Invalid query: " + _query);

        var selected = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
        var rows = new List<ManagementObject>();
        var deviceFile = Environment.GetEnvironmentVariable(DeviceFileVariable);
        if (string.IsNullOrWhiteSpace(deviceFile))
            return new ManagementObjectCollection(rows);

        using var document = JsonDocument.Parse(File.ReadAllText(deviceFile));
        var deviceClass = document.RootElement.EnumerateObject()
            .FirstOrDefault(c => string.Equals(c.Name, match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase));
        if (deviceClass.Value.ValueKind != JsonValueKind.Array)
            return new ManagementObjectCollection(rows);

        foreach (var row in deviceClass.Value.EnumerateArray())
        {
            var values = row.EnumerateObject().ToDictionary(p => p.Name, p => ToWmiValue(p.Value), StringComparer.OrdinalIgnoreCase);
            var properties = selected.Length == 1 && selected[0] == "*"
                ? values
                : selected.ToDictionary(name => name, name => values.TryGetValue(name, out var value) ? value : null, StringComparer.OrdinalIgnoreCase);
            rows.Add(new ManagementObject(new PropertyDataCollection(properties)));
        }

        return new ManagementObjectCollection(rows);
    }

    public void Dispose()
    {
    }

    private static object? ToWmiValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => value.EnumerateArray().Select(item => item.ToString()).ToArray(),
        _ => null
    };
}

public sealed class ManagementObjectCollection : IEnumerable
{
    private readonly IReadOnlyList<ManagementObject> _items;

    internal ManagementObjectCollection(IReadOnlyList<ManagementObject> items)
    {
        _items = items;
    }

    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public class ManagementBaseObject
{
    internal ManagementBaseObject(PropertyDataCollection properties)
    {
        Properties = properties;
    }

    public PropertyDataCollection Properties { get; }
}

public sealed class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(PropertyDataCollection properties)
        : base(properties)
    {
    }
}

public sealed class PropertyDataCollection
{
    private readonly IReadOnlyDictionary<string, object?> _values;

    internal PropertyDataCollection(IReadOnlyDictionary<string, object?> values)
    {
        _values = values;
    }

    // Like WMI, a property the query did not select is not found.
    public PropertyData this[string propertyName] =>
        _values.TryGetValue(propertyName, out var value)
            ? new PropertyData(value)
            : throw new ArgumentException("Not found: " + propertyName);
}

public sealed class PropertyData
{
    internal PropertyData(object? value)
    {
        Value = value;
    }

    public object? Value { get; }
}
