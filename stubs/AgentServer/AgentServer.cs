/*
 * Stand-in for the bootstrap web app and the agent API that ITAgentApiClient calls, which cannot
 * be had here. It keeps its state in memory, computes every answer from what it was given and
 * what it has registered, and writes each request it answers and each id it creates to its log.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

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

        return (404, Failure($"No route for {method} /{path}."));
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
            code = "DEV-" + RandomToken(4).Substring(0, 6).ToUpperInvariant();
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
        return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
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
    }
}
