using SolraTia.Domain.Snapshots;

namespace SolraTia.Application.Abstractions;

public interface IDeviceSnapshotCollector
{
    Task<DeviceSnapshot> CollectAsync(string agentVersion, TimeSpan timeout, CancellationToken ct = default);
}
