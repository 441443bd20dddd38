using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraTia.Infrastructure.Windows.Collectors;

namespace SolraTia.Tests;

public sealed class WindowsDeviceSnapshotCollectorTests
{
    [Fact]
    public async Task Collects_components_totals_health_primary_adapter_and_hashes_from_the_device()
    {
        var deviceFile = FindDeviceFile();
        Environment.SetEnvironmentVariable(ManagementObjectSearcher.DeviceFileVariable, deviceFile);
        var collector = new WindowsDeviceSnapshotCollector();

        var snapshot = await collector.CollectAsync("9.9.9", TimeSpan.FromSeconds(20));
        var again = await collector.CollectAsync("9.9.9", TimeSpan.FromSeconds(20));

        var types = snapshot.Components.GroupBy(c => c.ComponentType).ToDictionary(g => g.Key, g => g.Count());
        Assert.Equal(3, types["Ram"]);
        Assert.Contains(snapshot.Components, c => c.ComponentType == "Ram" && c.DisplayName == "RAM DIMM B" && c.CapacityBytes == 8589934592);
        Assert.Equal(1, types["Bios"]);
        Assert.Equal(1, types["OperatingSystem"]);
        Assert.Equal(1, types["Cpu"]);
        Assert.Equal(3, types["Disk"]);
        Assert.Equal(1, types["Gpu"]);
        Assert.Equal(2, types["Network"]);
        Assert.Equal(1, types["Monitor"]);
        Assert.Equal(1, types["Printer"]);
        Assert.Equal(1, types["Usb"]);

        Assert.Equal("LENOVO", snapshot.Manufacturer);
        Assert.Equal("ThinkPad T14 Gen 3", snapshot.Model);
        Assert.Equal("Microsoft Windows 11 Pro", snapshot.OSName);
        Assert.Equal(500000000000, snapshot.DiskTotalBytes);
        Assert.Equal(40000000000, snapshot.DiskFreeBytes);
        Assert.Equal("Warning", snapshot.HealthStatus);

        Assert.Equal("10.20.30.40", snapshot.PrimaryIPv4Address);
        Assert.Equal("3C:52:82:AA:BB:CC", snapshot.PrimaryMacAddress);
        Assert.Equal("Intel(R) Wi-Fi 6E AX211 160MHz", snapshot.PrimaryNetworkAdapterName);

        Assert.Equal(Sha256Hex("PF3XYZ12"), snapshot.SerialHash);
        Assert.Contains(snapshot.Components, c => c.ComponentType == "Disk" && c.SerialHash == Sha256Hex("DISK-SN-7781"));
        var everything = JsonSerializer.Serialize(snapshot);
        foreach (var serial in new[] { "PF3XYZ12", "RAM-SN-0001", "DISK-SN-7781" })
            Assert.DoesNotContain(serial, everything);

        Assert.NotNull(snapshot.FingerprintHash);
        Assert.Equal(snapshot.FingerprintHash, again.FingerprintHash);
    }

    private static string Sha256Hex(string value)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
    }

    private static string FindDeviceFile()
    {
        for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var candidate = Path.Combine(folder.FullName, "stubs", "Wmi", "device.json");
            if (File.Exists(candidate))
                return candidate;
        }

        throw new FileNotFoundException("stubs/Wmi/device.json");
    }
}
