/*
 * Mutable record of the agent's live status, support message and remote-access permissions, with
 * no logic of its own; any code holding the instance can change any field at any time.
 */
namespace SolraTia.Domain.Runtime;

public sealed class AgentRuntimeState
{
    public bool IsRegistered { get; set; }
    public bool IsOnline { get; set; }
    public bool IsBusy { get; set; }
    public string StatusText { get; set; } = "Starting";
    public string? LastError { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public DateTime? LastSnapshotUtc { get; set; }
    public DateTime? NextSnapshotUtc { get; set; }
    public string? SupportTitle { get; set; }
    public string? SupportMessage { get; set; }
    public string? SupportSeverity { get; set; }
    /// <summary>
    /// Starts as approved and not pending, so a new state reads as approved until something sets
    /// otherwise.
    /// </summary>
    public string ApprovalStatus { get; set; } = "Approved";
    public bool PendingApproval { get; set; }
    public bool AllowRemoteView { get; set; }
    public bool AllowRemoteControl { get; set; }
    public bool AllowFileTransfer { get; set; }
    public bool AllowClipboardText { get; set; }
    public bool AllowPowerCommands { get; set; }
    public bool AllowUnattendedAccess { get; set; }
    /// <summary>
    /// The only permission flag that defaults to true; every Allow flag and HasRemotePassword start
    /// false.
    /// </summary>
    public bool RequireLocalApprovalForRemoteControl { get; set; } = true;
    public bool HasRemotePassword { get; set; }
    public DateTime? PolicyUpdatedAtUtc { get; set; }
    public DateTime? MessageUpdatedAtUtc { get; set; }
}
