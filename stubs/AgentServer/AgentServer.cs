/*
 * Stand-in for the bootstrap web app and the agent API that ITAgentApiClient calls, which cannot
 * be had here: provisioning, registration and the first route of every agent call. It keeps its
 * state in memory, computes every answer from what it was given and what it has registered, and
 * writes each request it answers and each id it creates to its log.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolraTia.Stubs.AgentServer;

public sealed class AgentServer : IDisposable
{
    private const int HeartbeatIntervalSeconds = 60;
    private const int SnapshotIntervalMinutes = 60;
    private const string SupportMessage = "Talvolia IT Destek";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _codes;
    private readonly bool _pendingApproval;
    private readonly TextWriter _log;
    private readonly Dictionary<string, RegisteredAgent> _agents = new(StringComparer.Ordinal);
    private Task? _loop;

    public AgentServer(string url, IEnumerable<string> setupCodes, bool pendingApproval, TextWriter log)
    {
        BaseUrl = url.TrimEnd('/');
        _codes = new HashSet<string>(setupCodes.Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
        _pendingApproval = pendingApproval;
        _log = TextWriter.Synchronized(log);
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public void Dispose()
    {
        _listener.Close();
        try
        {
            _loop?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    // One request at a time, so the in-memory state needs no lock.
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var method = context.Request.HttpMethod;
            var path = context.Request.Url!.AbsolutePath.Trim('/');
            int status;
            object body;
            try
            {
                (status, body) = Route(method, path, context.Request);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                (status, body) = (400, Failure("Request body is not valid JSON: " + ex.Message));
            }

            _log.WriteLine($"{method} /{path} -> {status}");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonOptions));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            context.Response.Close();
        }
    }

    private (int Status, object Body) Route(string method, string path, HttpListenerRequest request)
    {
        if (method == "POST" && path == "api/agent/provisioning/resolve")
            return Resolve(ReadBody(request));

        if (method == "POST" && path == "api/agent/register")
            return Register(ReadBody(request));

        foreach (var route in AgentRoutes)
        {
            var match = route.Pattern.Match(path);
            if (route.Method != method || !match.Success)
                continue;

            var agent = Authenticate(request);
            if (agent is null)
                return (401, Failure("Agent kimliği doğrulanamadı."));

            var body = method is "POST" or "PUT" ? ReadBody(request) : default;
            return route.Handle(this, agent, match, body);
        }

        return (404, Failure($"No route for {method} /{path}."));
    }

    private static readonly AgentRoute[] AgentRoutes =
    {
        new("POST", "api/agent/heartbeat", (s, a, _, _) => s.RecordStatus(a, true)),
        new("POST", "api/agent/offline", (s, a, _, _) => s.RecordStatus(a, false)),
        new("POST", "api/agent/snapshot", (s, a, _, body) => s.RecordSnapshot(a, body)),
        new("POST", "api/agent/commands/poll", (_, a, _, _) => (200, new { success = true, message = $"{a.CommandResults.Count} command results recorded; no commands queued.", commands = Array.Empty<object>() })),
        new("POST", "api/agent/commands/result", (s, a, _, body) => s.RecordCommandResult(a, body)),
        new("POST", "api/agent/support-requests", (s, a, _, body) => s.CreateTicket(a, body)),
        new("GET", "api/agent/support-requests", (_, a, _, _) => (200, new { success = true, message = $"{a.Tickets.Count} support requests.", tickets = a.Tickets.Values.ToArray() })),
        new("GET", "api/agent/support-requests/(?<id>[^/]+)", (s, a, m, _) => s.OnTicket(a, m, "found", null)),
        new("PUT", "api/agent/support-requests/(?<id>[^/]+)", (s, a, m, body) => s.OnTicket(a, m, "updated", t => t.Details = body.ValueKind == JsonValueKind.Undefined ? t.Details : body.GetRawText())),
        new("POST", "api/agent/support-requests/(?<id>[^/]+)/cancel", (s, a, m, _) => s.OnTicket(a, m, "cancelled", t => t.Status = "Cancelled")),
        new("GET", "api/agent/messages", (_, a, _, _) => (200, new { success = true, message = "No messages.", messages = Array.Empty<object>() })),
        new("POST", "api/agent/remote/sessions/(?<id>[^/]+)/(?<kind>frames|input/poll|files/poll|clipboard/text/poll)", (s, a, m, _) => s.RecordRemoteCall(a, m))
    };

    private RegisteredAgent? Authenticate(HttpListenerRequest request)
    {
        var agentId = request.Headers["X-Talvolia-Agent-Id"];
        return agentId is not null
               && _agents.TryGetValue(agentId, out var agent)
               && agent.KeyId == request.Headers["X-Talvolia-Agent-KeyId"]
               && agent.Secret == request.Headers["X-Talvolia-Agent-Secret"]
            ? agent
            : null;
    }

    private (int, object) RecordStatus(RegisteredAgent agent, bool online)
    {
        agent.Online = online;
        agent.LastStatusUtc = DateTime.UtcNow;
        _log.WriteLine($"Agent {agent.AgentId} is {(online ? "online" : "offline")} at {agent.LastStatusUtc:O}");
        return (200, new { success = true, message = online ? "Heartbeat recorded." : "Offline status recorded." });
    }

    private (int, object) RecordSnapshot(RegisteredAgent agent, JsonElement body)
    {
        agent.LastSnapshot = body;
        var components = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("components", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.GetArrayLength()
            : 0;
        _log.WriteLine($"Snapshot of {Text(body, "machineName")} from agent {agent.AgentId} with {components} components");
        return (200, new { success = true, message = $"Snapshot stored with {components} components." });
    }

    private (int, object) RecordCommandResult(RegisteredAgent agent, JsonElement body)
    {
        var commandId = Text(body, "commandId");
        agent.CommandResults[commandId] = body.GetRawText();
        _log.WriteLine($"Command result {commandId} from agent {agent.AgentId}");
        return (200, new { success = true, message = $"Result of command {commandId} recorded." });
    }

    private (int, object) CreateTicket(RegisteredAgent agent, JsonElement body)
    {
        var ticket = new Ticket
        {
            Id = Guid.NewGuid(),
            Status = "Open",
            CreatedAtUtc = DateTime.UtcNow,
            Details = body.ValueKind == JsonValueKind.Undefined ? "{}" : body.GetRawText()
        };
        agent.Tickets[ticket.Id] = ticket;
        _log.WriteLine($"Support request {ticket.Id} created by agent {agent.AgentId}");
        return (200, new { success = true, message = $"Support request {ticket.Id} created.", ticketId = ticket.Id });
    }

    private (int, object) OnTicket(RegisteredAgent agent, Match match, string done, Action<Ticket>? change)
    {
        if (!Guid.TryParse(match.Groups["id"].Value, out var id) || !agent.Tickets.TryGetValue(id, out var ticket))
            return (404, Failure("Support request not found."));

        if (change is not null)
        {
            change(ticket);
            ticket.UpdatedAtUtc = DateTime.UtcNow;
        }

        _log.WriteLine($"Support request {ticket.Id} {done} for agent {agent.AgentId}");
        return (200, new { success = true, message = $"Support request {ticket.Id} {done}.", ticket });
    }

    private (int, object) RecordRemoteCall(RegisteredAgent agent, Match match)
    {
        var session = match.Groups["id"].Value;
        if (!agent.RemoteSessions.TryGetValue(session, out var calls))
            agent.RemoteSessions[session] = calls = new List<string>();

        calls.Add(match.Groups["kind"].Value);
        _log.WriteLine($"Remote session {session} of agent {agent.AgentId}: {match.Groups["kind"].Value} (call {calls.Count})");
        return (200, new { success = true, message = $"Remote {match.Groups["kind"].Value} recorded for session {session}." });
    }

    private (int, object) Resolve(JsonElement body)
    {
        var setupCode = Text(body, "setupCode");
        if (!_codes.Contains(setupCode))
            return (400, Failure("Kurulum kodu geçersiz."));

        return (200, new
        {
            success = true,
            message = "Kurulum kodu çözümlendi.",
            serverBaseUrl = BaseUrl,
            supportMessage = SupportMessage,
            heartbeatIntervalSeconds = HeartbeatIntervalSeconds,
            snapshotIntervalMinutes = SnapshotIntervalMinutes
        });
    }

    private (int, object) Register(JsonElement body)
    {
        var code = new[] { "setupCode", "organizationCode", "enrollmentCode" }
            .Select(name => Text(body, name))
            .FirstOrDefault(_codes.Contains);
        if (code is null)
            return (400, Failure("Kurulum, organizasyon veya kayıt kodu geçersiz."));

        var firstName = Text(body, "firstName");
        var lastName = Text(body, "lastName");
        if (firstName.Length == 0 || lastName.Length == 0)
            return (400, Failure("Ad ve soyad zorunludur."));

        var agent = new RegisteredAgent
        {
            DeviceId = Guid.NewGuid(),
            AgentId = "agent-" + Guid.NewGuid().ToString("N"),
            KeyId = "key-" + RandomToken(6),
            Secret = RandomToken(32),
            DeviceCode = NewDeviceCode(),
            MachineName = Text(body, "machineName")
        };
        _agents[agent.AgentId] = agent;
        _log.WriteLine(
            $"Registered {firstName} {lastName}: device {agent.DeviceId}, agent {agent.AgentId}, key {agent.KeyId}, device code {agent.DeviceCode}, " +
            $"machine {agent.MachineName} ({Text(body, "manufacturer")} {Text(body, "model")}){(_pendingApproval ? ", pending approval" : string.Empty)}");

        return (200, new
        {
            success = true,
            message = _pendingApproval ? "Cihaz kaydı onay bekliyor." : "Cihaz kaydedildi.",
            deviceId = agent.DeviceId,
            agentId = agent.AgentId,
            deviceCode = agent.DeviceCode,
            keyId = agent.KeyId,
            secret = agent.Secret,
            supportMessage = SupportMessage,
            heartbeatIntervalSeconds = HeartbeatIntervalSeconds,
            snapshotIntervalMinutes = SnapshotIntervalMinutes,
            pendingApproval = _pendingApproval
        });
    }

    private string NewDeviceCode()
    {
        string code;
        do
        {
            code = "DEV-" + RandomToken(3).ToUpperInvariant();
        }
        while (_agents.Values.Any(a => a.DeviceCode == code));

        return code;
    }

    private static string RandomToken(int bytes)
    {
        var data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(data);

        return string.Concat(data.Select(b => b.ToString("x2")));
    }

    private static JsonElement ReadBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text))
            return default;

        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    // The agent client writes camelCase names; they are read without case, as the real server does.
    private static string Text(JsonElement body, string name)
    {
        if (body.ValueKind != JsonValueKind.Object)
            return string.Empty;

        foreach (var property in body.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()!.Trim() : string.Empty;
        }

        return string.Empty;
    }

    private static object Failure(string message) => new { success = false, message };

    private sealed class RegisteredAgent
    {
        public Guid DeviceId { get; init; }
        public string AgentId { get; init; } = string.Empty;
        public string KeyId { get; init; } = string.Empty;
        public string Secret { get; init; } = string.Empty;
        public string DeviceCode { get; init; } = string.Empty;
        public string MachineName { get; init; } = string.Empty;
        public bool Online { get; set; }
        public DateTime? LastStatusUtc { get; set; }
        public JsonElement LastSnapshot { get; set; }
        public Dictionary<string, string> CommandResults { get; } = new();
        public Dictionary<Guid, Ticket> Tickets { get; } = new();
        public Dictionary<string, List<string>> RemoteSessions { get; } = new();
    }

    private sealed class Ticket
    {
        public Guid Id { get; init; }
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
        public DateTime? UpdatedAtUtc { get; set; }
        public string Details { get; set; } = "{}";
    }

    private sealed class AgentRoute
    {
        public AgentRoute(string method, string pattern, Func<AgentServer, RegisteredAgent, Match, JsonElement, (int, object)> handle)
        {
            Method = method;
            Pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
            Handle = handle;
        }

        public string Method { get; }
        public Regex Pattern { get; }
        public Func<AgentServer, RegisteredAgent, Match, JsonElement, (int, object)> Handle { get; }
    }
}
