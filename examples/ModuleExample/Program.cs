using System.Collections.Concurrent;
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;

namespace ModuleExample;

/// <summary>
/// One module named SELF that trusts and talks to PEER through the dashboard hub:
/// <c>dotnet run --project examples/ModuleExample -- PORT SELF PEER</c>. Each non-empty line of
/// standard input goes to PEER as a signed <c>flow</c> request; PEER answers with the line echoed.
/// </summary>
public static class Program
{
    public const string FlowMode = "flow";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/ModuleExample -- PORT SELF PEER");
            return 2;
        }
        var (self, peer) = (args[1], args[2]);
        var log = new CatalogLogger();
        // A file named after SELF in the current folder, so a restart keeps the key.
        var identity = ModuleIdentity.LoadOrCreate($"{self}.module-id", log);
        await using var client = StartModule(port, self, peer, identity, new InMemoryPublicKeyDirectory(), log);
        while (!client.IsConnected) await Task.Delay(100);
        Console.WriteLine($"{self}: connected; each line you type goes to '{peer}'");

        while (Console.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            try
            {
                var response = await SendFlowAsync(client, self, peer, line);
                Console.WriteLine($"{peer} echoed: {response.GetProperty("echo").GetString()}");
            }
            catch (ModuleCallException ex)
            {
                Console.WriteLine($"{ex.Kind}: {ex.Message}");
            }
        }
        return 0;
    }

    /// <summary>
    /// The module's client, with the <c>flow</c> handler registered before anything can arrive.
    /// </summary>
    public static ModuleHubClient StartModule(
        int port, string self, string peer, ModuleIdentity identity, InMemoryPublicKeyDirectory directory, CatalogLogger log)
    {
        var client = new ModuleHubClient(
            dashboardPort: port,
            localServiceId: self,
            identity: identity,
            peerDirectory: directory,
            log: log,
            exceptionFactory: (kind, message, beforePersist) => new ModuleCallException(kind, message, beforePersist),
            handleInboundRequests: true);
        var verifier = new InboundEnvelopeVerifier(peer, FlowMode, directory, log);
        client.RegisterHandler(new DelegateInboundHandler(FlowMode, request => Task.FromResult(HandleFlow(self, verifier, request))));
        return client;
    }

    /// <summary>Sends <paramref name="text"/> to <paramref name="peer"/> in mode <c>flow</c>.</summary>
    public static Task<JsonElement> SendFlowAsync(ModuleHubClient client, string self, string peer, string text)
        => client.SendRequestAsync(
            peer, FlowMode,
            (requestId, requestedAt) => FlowCanonical(requestId, requestedAt, self, peer, FlowMode, text),
            new Dictionary<string, object?> { ["text"] = text });

    private static InboundResult HandleFlow(string self, InboundEnvelopeVerifier verifier, JsonElement request)
    {
        var common = InboundEnvelopeVerifier.TryExtractCommon(request);
        if (common is null || !InboundEnvelopeVerifier.TryGetString(request, "text", out var text))
            return new InboundResult("unavailable", "malformed-envelope");
        if (common.To != self)
            return new InboundResult("unavailable", "wrong-recipient");
        var verdict = verifier.Verify(common,
            FlowCanonical(common.RequestId, common.RequestedAt, common.RequesterId, common.To, common.Mode, text));
        return verdict.Approved
            ? new InboundResult("approved", Fields: new Dictionary<string, object?> { ["echo"] = text })
            : new InboundResult("unavailable", verdict.Reason);
    }

    /// <summary>The signed bytes of a <c>flow</c> request: UTF-8 compact JSON in a fixed key order.</summary>
    private static byte[] FlowCanonical(
        string requestId, string requestedAt, string requesterId, string to, string mode, string text)
        => JsonSerializer.SerializeToUtf8Bytes(new { requestId, requestedAt, requesterId, to, mode, text });
}

/// <summary>Peer keys learned through register-module, kept in memory for the module's lifetime.</summary>
public sealed class InMemoryPublicKeyDirectory : ICrossModulePublicKeyDirectory
{
    private readonly ConcurrentDictionary<(string ConnectionId, string ServiceId), byte[]> _keys = new();

    public byte[]? Get(string connectionId, string serviceId) => _keys.GetValueOrDefault((connectionId, serviceId));

    public void Set(string connectionId, string serviceId, byte[] publicKey) => _keys[(connectionId, serviceId)] = publicKey;
}

/// <summary>A call that did not come back approved: its kind, and whether it failed before anything was persisted.</summary>
public sealed class ModuleCallException(string kind, string message, bool beforePersist) : Exception(message)
{
    public string Kind { get; } = kind;
    public bool BeforePersist { get; } = beforePersist;
}
