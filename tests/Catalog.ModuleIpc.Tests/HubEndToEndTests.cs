using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using DashboardHub;
using ModuleExample;

namespace Catalog.ModuleIpc.Tests;

/// <summary>Example modules talking through the hub stand-in, started in-process on a free port.</summary>
public sealed class HubEndToEndTests : IAsyncLifetime
{
    private static readonly CatalogLogger Log = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder, hub log and
    /// port; DisposeAsync stops the hub and then deletes the folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("module-ipc-").FullName;
    private readonly ConcurrentQueue<string> _hubLog = new();
    private readonly int _port;
    private HubServer _hub = null!;

    public HubEndToEndTests()
    {
        // Binding to port 0 lets the OS pick a free loopback port; the probe is stopped so the hub
        // can bind that port in InitializeAsync.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
    }

    public Task InitializeAsync()
    {
        _hub = HubServer.Start(_port, _hubLog.Enqueue);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _hub.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<(ModuleHubClient Client, InMemoryPublicKeyDirectory Directory)> StartAsync(string self, string peer)
    {
        var directory = new InMemoryPublicKeyDirectory();
        var identity = Identity(self);
        // The count taken before the start matters when the same service id starts twice: a
        // restarted bob must add a new connected line, not match the old one.
        var connectedBefore = HubLogCount($"connected: '{self}'");
        var client = ModuleExample.Program.StartModule(_port, self, peer, identity, directory, Log);
        // Connected once the hub itself has taken the hello.
        for (var i = 0; HubLogCount($"connected: '{self}'") == connectedBefore; i++)
        {
            // At most 100 polls of 50 ms, about five seconds, before the test fails.
            Assert.True(i < 100, $"{self} did not connect");
            await Task.Delay(50);
        }
        return (client, directory);
    }

    private int HubLogCount(string text) => _hubLog.Count(line => line.Contains(text));

    private static byte[] PublicKey(ModuleIdentity identity) => identity.PublicKeyBytes.ToArray();

    private ModuleIdentity Identity(string name) => ModuleIdentity.LoadOrCreate(Path.Combine(_dir, name), Log);

    private static string? Text(JsonElement frame, string field) => frame.GetProperty(field).GetString();

    [Fact]
    public async Task Two_modules_handshake_and_echo_each_other()
    {
        var (alice, aliceKeys) = await StartAsync("alice", "bob");
        var (bob, bobKeys) = await StartAsync("bob", "alice");
        await using (alice)
        await using (bob)
        {
            // The quotes and the non-ASCII letter check that the text survives JSON escaping in
            // the canonical bytes and in the frames on both hops.
            var fromBob = await ModuleExample.Program.SendFlowAsync(alice, "alice", "bob", "hi bob \"ü\"");
            var fromAlice = await ModuleExample.Program.SendFlowAsync(bob, "bob", "alice", "hi alice");

            Assert.Equal("hi bob \"ü\"", Text(fromBob, "echo"));
            Assert.Equal("hi alice", Text(fromAlice, "echo"));
            // _senderConnectionId on a response is the hub's stamp for the responder's connection;
            // alice's directory must hold bob's key under that id and bob's service id.
            Assert.Equal(PublicKey(Identity("bob")), aliceKeys.Get(Text(fromBob, "_senderConnectionId")!, "bob"));
            Assert.Equal(PublicKey(Identity("alice")), bobKeys.Get(Text(fromAlice, "_senderConnectionId")!, "alice"));
        }
    }

    [Fact]
    public async Task Unserved_mode_and_absent_peer_fail_with_their_kind()
    {
        var (alice, _) = await StartAsync("alice", "bob");
        var (bob, _) = await StartAsync("bob", "alice");
        await using (alice)
        await using (bob)
        {
            // bob's handler serves only flow, so a token request is expected to come back refused
            // with kind malformed-envelope.
            var unserved = await Assert.ThrowsAsync<ModuleCallException>(() => alice.SendRequestAsync(
                "bob", "token", (requestId, requestedAt) => new byte[] { 1 }, extras: null));
            Assert.Equal("malformed-envelope", unserved.Kind);

            // carol never connected, so the hub itself answers peer-not-connected and that reason
            // becomes the exception kind.
            var absent = await Assert.ThrowsAsync<ModuleCallException>(
                () => ModuleExample.Program.SendFlowAsync(alice, "alice", "carol", "anyone?"));
            Assert.Equal("peer-not-connected", absent.Kind);
        }
    }

    [Fact]
    public async Task A_restarted_peer_is_registered_again_once()
    {
        var (alice, _) = await StartAsync("alice", "bob");
        await using (alice)
        {
            var (bob, _) = await StartAsync("bob", "alice");
            await ModuleExample.Program.SendFlowAsync(alice, "alice", "bob", "before");
            await bob.DisposeAsync();

            // The restarted bob loads the same identity file under the same name, so only its hub
            // connection id differs from the first.
            var (restarted, _) = await StartAsync("bob", "alice");
            await using (restarted)
            {
                var response = await ModuleExample.Program.SendFlowAsync(alice, "alice", "bob", "after");
                Assert.Equal("after", Text(response, "echo"));
                // Exactly two hub log lines name register-module: one handshake for each bob
                // connection, none repeated for the later flow request.
                Assert.Equal(2, HubLogCount(" register-module"));
            }
        }
    }
}
