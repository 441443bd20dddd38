// Starts the agent server stand-in (see AgentServer.cs) until Ctrl+C.
namespace SolraTia.Stubs.AgentServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        var url = "http://localhost:5011/";
        var codes = new List<string>();
        var pendingApproval = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--url" when i + 1 < args.Length:
                    url = args[++i];
                    break;
                case "--code" when i + 1 < args.Length:
                    codes.Add(args[++i]);
                    break;
                case "--pending-approval":
                    pendingApproval = true;
                    break;
                default:
                    Console.Error.WriteLine("Usage: SolraTia.Stubs.AgentServer.exe [--url http://localhost:5011/] --code SETUPCODE [--code ...] [--pending-approval]");
                    return 1;
            }
        }

        if (codes.Count == 0)
        {
            Console.Error.WriteLine("Give at least one setup code with --code.");
            return 1;
        }

        using var server = new AgentServer(url, codes, pendingApproval, Console.Out);
        server.Start();
        Console.WriteLine($"Agent server stand-in listening on {server.BaseUrl} with setup codes {string.Join(", ", codes)}{(pendingApproval ? " (new devices wait for approval)" : string.Empty)}");

        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        stop.Wait();
        return 0;
    }
}
