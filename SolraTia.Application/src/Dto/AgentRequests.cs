namespace SolraTia.Application.Dto;

public sealed class HeartbeatRequest { }

public sealed class PollCommandsRequest { }

public sealed class CommandResultRequest
{
    public Guid CommandId { get; set; }
}

public sealed class SubmitSupportRequestRequest { }

public sealed class UpdateAgentTicketRequest { }

public sealed class CancelAgentTicketRequest { }

public sealed class SubmitRemoteFrameRequest { }

public sealed class PollRemoteInputEventsRequest { }

public sealed class PollRemoteFileChunksRequest { }

public sealed class PollRemoteClipboardTextRequest { }
