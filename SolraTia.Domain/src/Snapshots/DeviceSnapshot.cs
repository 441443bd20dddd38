/*
 * Init-only shapes for one hardware and OS inventory reading of a machine: DeviceSnapshot holds
 * machine-level facts plus a list of DeviceComponent entries, each describing one part. Most
 * hardware fields are nullable so a reading can leave them unset, while RawJson and PropertiesJson
 * default to an empty JSON object.
 */
namespace SolraTia.Domain.Snapshots;

public sealed class DeviceSnapshot
{
    /// <summary>
    /// Defaults to the UTC time the object is constructed, unless the initializer sets it.
    /// </summary>
    public DateTime CollectedAtUtc { get; init; } = DateTime.UtcNow;
    public string AgentVersion { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string WindowsUserName { get; init; } = string.Empty;
    public string? OSName { get; init; }
    public string? OSVersion { get; init; }
    public string? OSBuild { get; init; }
    public string? CpuName { get; init; }
    public long? RamTotalBytes { get; init; }
    public long? DiskTotalBytes { get; init; }
    public long? DiskFreeBytes { get; init; }
    public string? GpuSummary { get; init; }
    public string? NetworkSummary { get; init; }
    public string? PrimaryIPv4Address { get; init; }
    public string? PrimaryMacAddress { get; init; }
    public string? PrimaryNetworkAdapterName { get; init; }
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? SerialHash { get; init; }
    public string? FingerprintHash { get; init; }
    /// <summary>
    /// Starts as "Unknown" rather than empty when no status is assigned.
    /// </summary>
    public string HealthStatus { get; init; } = "Unknown";
    public string RawJson { get; init; } = "{}";
    /// <summary>
    /// Defaults to an empty array, so it is not null unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<DeviceComponent> Components { get; init; } = Array.Empty<DeviceComponent>();
}

public sealed class DeviceComponent
{
    public string ComponentType { get; init; } = "Unknown";
    /// <summary>
    /// Empty by default; this type does not enforce uniqueness.
    /// </summary>
    public string StableKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? SerialHash { get; init; }
    public long? CapacityBytes { get; init; }
    public string? Status { get; init; }
    public string PropertiesJson { get; init; } = "{}";
}
