using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SolraTia.Application.Abstractions;
using SolraTia.Domain.Snapshots;

namespace SolraTia.Infrastructure.Windows.Collectors;

public sealed class WindowsDeviceSnapshotCollector : IDeviceSnapshotCollector
{
    public async Task<DeviceSnapshot> CollectAsync(string agentVersion, TimeSpan timeout, CancellationToken ct = default)
    {
        // The linked source cancels on either the caller's token or the timeout; it is disposed
        // only after the awaited work ends.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        // WMI calls block, so collection runs on the thread pool; the token only stops a task that
        // has not started, since Collect never checks it.
        return await Task.Run(() => Collect(agentVersion, cts.Token), cts.Token).ConfigureAwait(false);
    }

    private DeviceSnapshot Collect(string agentVersion, CancellationToken ct)
    {
        var reader = new WmiReader();
        var components = new List<DeviceComponent>();

        string? manufacturer = null, model = null, serial = null;
        string? osName = null, osVersion = null, build = null;
        string? cpuName = null;
        long? ramTotal = null;
        long? diskTotal = null, diskFree = null;
        string? gpu = null;
        string? primaryIp = null, primaryMac = null, primaryAdapter = null, net = null;

        // Each section has its own try so one failing WMI class leaves the others and their fields
        // intact; a failed section just leaves its values null.
        try
        {
            var cs = reader.Query("Win32_ComputerSystem", "Manufacturer", "Model", "TotalPhysicalMemory").FirstOrDefault();
            manufacturer = Get(cs, "Manufacturer");
            model = Get(cs, "Model");
            ramTotal = ParseLong(Get(cs, "TotalPhysicalMemory"));
            if (ramTotal is not null)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Ram",
                    StableKey = "ram:total",
                    DisplayName = "Total Physical Memory",
                    CapacityBytes = ramTotal,
                    Status = "OK",
                    PropertiesJson = JsonSerializer.Serialize(new { TotalPhysicalMemory = ramTotal })
                });
        }
        catch { }

        try
        {
            foreach (var d in reader.Query("Win32_PhysicalMemory",
                         "BankLabel", "DeviceLocator", "Manufacturer", "PartNumber", "SerialNumber", "Capacity", "Speed"))
            {
                // The random GUID fallback only applies when both locator and label are blank, and
                // then the stable key changes on every run, so the slot looks new each snapshot.
                var label = FirstNonEmpty(Get(d, "DeviceLocator"), Get(d, "BankLabel"), Guid.NewGuid().ToString("N"));
                var part = Get(d, "PartNumber");
                components.Add(new DeviceComponent
                {
                    ComponentType = "Ram",
                    StableKey = Hashing.StableKey("ram-slot", label, part, Get(d, "Capacity")),
                    DisplayName = $"RAM {label}".Trim(),
                    Manufacturer = Get(d, "Manufacturer"),
                    Model = part,
                    SerialHash = Hashing.Sha256(Get(d, "SerialNumber")),
                    CapacityBytes = ParseLong(Get(d, "Capacity")),
                    Status = "OK",
                    PropertiesJson = JsonSerializer.Serialize(new
                    {
                        BankLabel = Get(d, "BankLabel"),
                        DeviceLocator = Get(d, "DeviceLocator"),
                        PartNumber = part,
                        Speed = Get(d, "Speed")
                    })
                });
            }
        }
        catch { }

        try
        {
            var bios = reader.Query("Win32_BIOS", "SerialNumber", "Manufacturer", "SMBIOSBIOSVersion").FirstOrDefault();
            // The raw serial is never kept; only its hash goes into the snapshot and the
            // fingerprint.
            serial = Hashing.Sha256(Get(bios, "SerialNumber"));
            components.Add(new DeviceComponent
            {
                ComponentType = "Bios",
                StableKey = "bios:main",
                DisplayName = $"BIOS {Get(bios, "SMBIOSBIOSVersion")}".Trim(),
                Manufacturer = Get(bios, "Manufacturer"),
                SerialHash = serial,
                Status = "OK",
                PropertiesJson = JsonSerializer.Serialize(new { Manufacturer = Get(bios, "Manufacturer"), SMBIOSBIOSVersion = Get(bios, "SMBIOSBIOSVersion") })
            });
        }
        catch { }

        try
        {
            var os = reader.Query("Win32_OperatingSystem", "Caption", "Version", "BuildNumber", "OSArchitecture", "LastBootUpTime").FirstOrDefault();
            osName = Get(os, "Caption");
            osVersion = Get(os, "Version");
            build = Get(os, "BuildNumber");
            components.Add(new DeviceComponent
            {
                ComponentType = "OperatingSystem",
                StableKey = "os:windows",
                DisplayName = osName ?? "Windows",
                Model = osVersion,
                Status = "OK",
                PropertiesJson = JsonSerializer.Serialize(os ?? new Dictionary<string, string>())
            });
        }
        catch { }

        try
        {
            var procs = reader.Query("Win32_Processor",
                "Name", "Manufacturer", "NumberOfCores", "NumberOfLogicalProcessors", "ProcessorId");
            // The first processor names the device; on multi-socket machines each socket still
            // gets its own component.
            cpuName = Get(procs.FirstOrDefault(), "Name");
            foreach (var p in procs)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Cpu",
                    StableKey = Hashing.StableKey("cpu", Get(p, "ProcessorId"), Get(p, "Name")),
                    DisplayName = Get(p, "Name") ?? "CPU",
                    Manufacturer = Get(p, "Manufacturer"),
                    SerialHash = Hashing.Sha256(Get(p, "ProcessorId")),
                    Status = "OK",
                    PropertiesJson = JsonSerializer.Serialize(p)
                });
        }
        catch { }

        try
        {
            foreach (var disk in reader.Query("Win32_DiskDrive", "DeviceID", "Model", "Manufacturer", "SerialNumber", "Size", "InterfaceType", "MediaType", "Status"))
            {
                var displayName = FirstNonEmpty(Get(disk, "Model"), Get(disk, "DeviceID"), "Physical Disk");
                components.Add(new DeviceComponent
                {
                    ComponentType = "Disk",
                    StableKey = Hashing.StableKey("disk-drive", Get(disk, "SerialNumber"), Get(disk, "Model"), Get(disk, "Size")),
                    DisplayName = displayName,
                    Manufacturer = Get(disk, "Manufacturer"),
                    Model = Get(disk, "Model"),
                    SerialHash = Hashing.Sha256(Get(disk, "SerialNumber")),
                    CapacityBytes = ParseLong(Get(disk, "Size")),
                    Status = Get(disk, "Status") ?? "OK",
                    PropertiesJson = JsonSerializer.Serialize(new
                    {
                        DeviceID = Get(disk, "DeviceID"),
                        InterfaceType = Get(disk, "InterfaceType"),
                        MediaType = Get(disk, "MediaType")
                    })
                });
            }
        }
        catch { }

        try
        {
            // DriveType 3 is the local fixed disk type, so removable, network and optical volumes
            // stay out of the totals and the health rating.
            var logical = reader.Query("Win32_LogicalDisk", "DeviceID", "VolumeName", "DriveType", "Size", "FreeSpace", "FileSystem")
                .Where(x => Get(x, "DriveType") == "3").ToList();
            // Unparsable sizes count as zero, so one bad volume lowers the totals rather than
            // voiding them.
            diskTotal = logical.Sum(x => ParseLong(Get(x, "Size")) ?? 0);
            diskFree = logical.Sum(x => ParseLong(Get(x, "FreeSpace")) ?? 0);
            foreach (var d in logical)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Disk",
                    StableKey = "logicaldisk:" + (Get(d, "DeviceID") ?? Guid.NewGuid().ToString("N")),
                    DisplayName = $"{Get(d, "DeviceID")} {Get(d, "VolumeName")}".Trim(),
                    CapacityBytes = ParseLong(Get(d, "Size")),
                    Status = "OK",
                    PropertiesJson = JsonSerializer.Serialize(new
                    {
                        DeviceID = Get(d, "DeviceID"),
                        FreeBytes = ParseLong(Get(d, "FreeSpace")),
                        FileSystem = Get(d, "FileSystem"),
                        Fixed = true
                    })
                });
        }
        catch { }

        try
        {
            var vgs = reader.Query("Win32_VideoController", "Name", "AdapterRAM", "DriverVersion", "Status");
            // Only the first three non-blank adapter names form the summary, keeping it short.
            gpu = string.Join(" / ", vgs.Select(x => Get(x, "Name")).Where(x => !string.IsNullOrWhiteSpace(x)).Take(3));
            foreach (var vg in vgs)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Gpu",
                    StableKey = Hashing.StableKey("gpu", Get(vg, "Name"), Get(vg, "DriverVersion")),
                    DisplayName = Get(vg, "Name") ?? "GPU",
                    CapacityBytes = ParseLong(Get(vg, "AdapterRAM")),
                    Status = Get(vg, "Status") ?? "OK",
                    PropertiesJson = JsonSerializer.Serialize(vg)
                });
        }
        catch { }

        try
        {
            // Only IP-enabled configurations are kept, which drops the many virtual and unbound
            // entries Windows lists.
            var nics = reader.Query("Win32_NetworkAdapterConfiguration",
                    "Description", "MACAddress", "IPAddress", "IPSubnet", "DefaultIPGateway", "DNSServerSearchOrder", "DHCPEnabled", "DHCPServer", "SettingID", "IPEnabled")
                .Where(x => string.Equals(Get(x, "IPEnabled"), "True", StringComparison.OrdinalIgnoreCase))
                .ToList();

            var ips = new List<string>();
            foreach (var nic in nics)
            {
                var adapterName = Get(nic, "Description") ?? "Network Adapter";
                var mac = NormalizeMacAddress(Get(nic, "MACAddress"));
                var adapterIp = FirstIPv4Address(Get(nic, "IPAddress"));

                // The first adapter with an IPv4 address becomes primary, so the primary pick
                // follows WMI's return order.
                if (primaryIp is null && !string.IsNullOrWhiteSpace(adapterIp))
                {
                    primaryIp = adapterIp;
                    primaryMac = mac;
                    primaryAdapter = adapterName;
                }

                // Adapters without IPv4 still appear in the summary by name alone.
                ips.Add(string.IsNullOrWhiteSpace(adapterIp) ? adapterName : adapterName + " (" + adapterIp + ")");
                components.Add(new DeviceComponent
                {
                    ComponentType = "Network",
                    StableKey = Hashing.StableKey("net", mac, adapterName, Get(nic, "SettingID")),
                    DisplayName = adapterName,
                    SerialHash = Hashing.Sha256(mac),
                    Status = "OK",
                    PropertiesJson = JsonSerializer.Serialize(new
                    {
                        Description = adapterName,
                        MACAddress = mac,
                        IPAddress = adapterIp,
                        RawIPAddress = Get(nic, "IPAddress"),
                        IPSubnet = Get(nic, "IPSubnet"),
                        DefaultGateway = Get(nic, "DefaultIPGateway"),
                        DNSServerSearchOrder = Get(nic, "DNSServerSearchOrder"),
                        DHCPEnabled = Get(nic, "DHCPEnabled"),
                        DHCPServer = Get(nic, "DHCPServer"),
                        SettingID = Get(nic, "SettingID")
                    })
                });
            }

            // Like the GPU summary, the network summary holds at most three adapters.
            net = string.Join(" / ", ips.Where(x => !string.IsNullOrWhiteSpace(x)).Take(3));
        }
        catch { }

        try
        {
            var monitors = reader.Query("Win32_DesktopMonitor", "Name", "ScreenHeight", "ScreenWidth", "Status");
            foreach (var mon in monitors)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Monitor",
                    StableKey = Hashing.StableKey("monitor", Get(mon, "Name"), Get(mon, "ScreenWidth"), Get(mon, "ScreenHeight")),
                    DisplayName = Get(mon, "Name") ?? "Monitor",
                    Status = Get(mon, "Status") ?? "OK",
                    PropertiesJson = JsonSerializer.Serialize(mon)
                });
        }
        catch { }

        try
        {
            var printers = reader.Query("Win32_Printer", "Name", "DriverName", "PortName", "Default", "PrinterStatus");
            foreach (var printer in printers)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Printer",
                    StableKey = Hashing.StableKey("printer", Get(printer, "Name"), Get(printer, "PortName")),
                    DisplayName = Get(printer, "Name") ?? "Printer",
                    Model = Get(printer, "DriverName"),
                    Status = Get(printer, "PrinterStatus") ?? "Unknown",
                    PropertiesJson = JsonSerializer.Serialize(printer)
                });
        }
        catch { }

        try
        {
            var usb = reader.Query("Win32_PnPEntity",
                "Name", "DeviceID", "Manufacturer", "Status", "PNPClass")
                .Where(x => (Get(x, "DeviceID") ?? string.Empty).StartsWith("USB", StringComparison.OrdinalIgnoreCase))
                .Take(80).ToList();
            foreach (var u in usb)
                components.Add(new DeviceComponent
                {
                    ComponentType = "Usb",
                    StableKey = Hashing.StableKey("usb", Get(u, "DeviceID")),
                    DisplayName = Get(u, "Name") ?? "USB Device",
                    Manufacturer = Get(u, "Manufacturer"),
                    SerialHash = Hashing.Sha256(Get(u, "DeviceID")),
                    Status = Get(u, "Status") ?? "OK",
                    PropertiesJson = JsonSerializer.Serialize(new { PNPClass = Get(u, "PNPClass") })
                });
        }
        catch { }

        // Built from the machine name and firmware identity, not from network data, so the
        // fingerprint holds across IP or adapter changes; a failed WMI section leaves a null that
        // joins as an empty field.
        var fingerprint = Hashing.Sha256(string.Join('|', Environment.MachineName, manufacturer, model, serial, build));
        var health = CalculateHealth(diskTotal, diskFree);
        var raw = JsonSerializer.Serialize(new
        {
            collectedAtUtc = DateTime.UtcNow,
            components = components.Count,
            machineName = Environment.MachineName,
            primaryIPv4Address = primaryIp,
            primaryMacAddress = primaryMac,
            primaryNetworkAdapterName = primaryAdapter
        });

        return new DeviceSnapshot
        {
            CollectedAtUtc = DateTime.UtcNow,
            AgentVersion = agentVersion,
            MachineName = Environment.MachineName,
            WindowsUserName = Environment.UserName,
            HealthStatus = health,
            OSName = osName,
            OSVersion = osVersion,
            OSBuild = build,
            CpuName = cpuName,
            RamTotalBytes = ramTotal,
            DiskTotalBytes = diskTotal,
            DiskFreeBytes = diskFree,
            GpuSummary = gpu,
            NetworkSummary = net,
            PrimaryIPv4Address = primaryIp,
            PrimaryMacAddress = primaryMac,
            PrimaryNetworkAdapterName = primaryAdapter,
            Manufacturer = manufacturer,
            Model = model,
            SerialHash = serial,
            FingerprintHash = fingerprint,
            RawJson = raw,
            Components = components.Where(c => !string.IsNullOrWhiteSpace(c.StableKey)).DistinctBy(c => c.ComponentType + ":" + c.StableKey).ToArray()
        };
    }

    private static string CalculateHealth(long? diskTotal, long? diskFree)
    {
        // Zero, negative or missing total space means no fixed volume was read; dividing would
        // give NaN or infinity, so the rating is "Unknown" instead.
        if (diskTotal.GetValueOrDefault() <= 0) return "Unknown";
        var freePercent = (diskFree ?? 0) / (double)diskTotal.Value;
        // Free share below 5% is Critical and below 15% is Warning; for example 40 GB free of 500
        // GB is 8%, which rates Warning.
        return freePercent < 0.05 ? "Critical" : freePercent < 0.15 ? "Warning" : "Healthy";
    }

    private static string? FirstIPv4Address(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // WMI arrays arrive joined with ", ", so splitting on commas and trimming restores the
        // entries; IPv6 entries are skipped.
        foreach (var part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
        {
            if (IPAddress.TryParse(part, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                return ip.ToString();
        }

        return null;
    }

    private static string? NormalizeMacAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Dashes become colons and letters uppercase so the same MAC written either way hashes and
        // keys identically.
        return value.Trim().Replace('-', ':').ToUpperInvariant();
    }

    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();

    private static string? Get(Dictionary<string, string>? row, string key)
        => row is not null && row.TryGetValue(key, out var v) ? v : null;

    private static long? ParseLong(string? value)
        => long.TryParse(value, out var v) ? v : null;
}

internal sealed class WmiReader
{
    public IReadOnlyList<Dictionary<string, string>> Query(string className, params string[] properties)
    {
        var rows = new List<Dictionary<string, string>>();
        // An empty property list selects "*" but the loop below copies no properties, so every row
        // comes back empty; callers must name the properties they read.
        var selected = properties.Length == 0 ? "*" : string.Join(",", properties);
        using var searcher = new ManagementObjectSearcher($"SELECT {selected} FROM {className}");
        foreach (var item in searcher.Get().OfType<ManagementObject>())
        {
            // Case-insensitive keys let callers read a property regardless of how WMI cases its
            // name.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in properties)
                row[prop] = Safe(item, prop);
            rows.Add(row);
        }

        return rows;
    }

    private static string? Safe(ManagementBaseObject item, string prop)
    {
        try
        {
            // A missing property throws rather than returning null, hence the catch; a bad
            // property yields null without losing the row.
            var value = item.Properties[prop]?.Value;
            if (value is null) return null;
            return value switch
            {
                string[] arr => string.Join(", ", arr.Where(x => !string.IsNullOrWhiteSpace(x))),
                ushort[] arr => string.Join(", ", arr),
                _ => value.ToString()
            };
        }
        catch { return null; }
    }
}
