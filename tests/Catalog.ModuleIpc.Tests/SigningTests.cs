/*
 * Unit tests of the signing pieces with no hub or socket: identity files, Ed25519 checks, the
 * nonce window, inbound envelope verification and the register-module handler. Time comes from
 * ManualTime, a TimeProvider that returns a fixed instant until a test changes Now, so expiry and
 * clock-skew cases land on exact values. Identities are files in a temp folder that Dispose
 * removes.
 */
using System.Text;
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using ModuleExample;

namespace Catalog.ModuleIpc.Tests;

/// <summary>A clock that stands still until a test moves it.</summary>
public sealed class ManualTime(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Tests move time by adding to Now; nothing else advances it.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

public sealed class SigningTests : IDisposable
{
    private static readonly CatalogLogger Log = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("module-ipc-").FullName;
    /// <summary>
    /// Request times in these tests are built from this clock, so the verifiers see zero skew
    /// unless a test shifts a time on purpose.
    /// </summary>
    private readonly ManualTime _time = new(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private ModuleIdentity Identity(string name) => ModuleIdentity.LoadOrCreate(Path.Combine(_dir, name), Log);

    [Fact]
    public void Identity_persists_signs_and_refuses_a_damaged_file()
    {
        var path = Path.Combine(_dir, "alice");
        var created = ModuleIdentity.LoadOrCreate(path, Log);
        // A fresh identity file is 64 bytes and, outside Windows, readable and writable by its
        // owner only; loading it again must give the same public key.
        Assert.Equal(64, new FileInfo(path).Length);
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        Assert.Equal(created.PublicKeyBase64, ModuleIdentity.LoadOrCreate(path, Log).PublicKeyBase64);

        var message = Encoding.UTF8.GetBytes("payload");
        var signature = Convert.FromBase64String(created.SignBase64(message));
        var publicKey = created.PublicKeyBytes.ToArray();
        Assert.True(Ed25519Verifier.Verify(publicKey, message, signature));
        // A changed message byte, a 31-byte key or a 63-byte signature each give false rather than
        // an exception.
        Assert.False(Ed25519Verifier.Verify(publicKey, Encoding.UTF8.GetBytes("payloaD"), signature));
        Assert.False(Ed25519Verifier.Verify(publicKey[..31], message, signature));
        Assert.False(Ed25519Verifier.Verify(publicKey, message, signature[..63]));

        var shortFile = Path.Combine(_dir, "short");
        File.WriteAllBytes(shortFile, new byte[63]);
        // A file of the wrong length is refused with InvalidDataException and left as it was, not
        // replaced by a new key.
        Assert.Throws<InvalidDataException>(() => ModuleIdentity.LoadOrCreate(shortFile, Log));
        Assert.Equal(new byte[63], File.ReadAllBytes(shortFile));

        var mismatched = File.ReadAllBytes(path);
        // Flipping the low bit of the last byte keeps the length at 64, yet loading is refused and
        // again the file is left untouched.
        mismatched[63] ^= 1;
        File.WriteAllBytes(path, mismatched);
        Assert.Throws<InvalidDataException>(() => ModuleIdentity.LoadOrCreate(path, Log));
        Assert.Equal(mismatched, File.ReadAllBytes(path));
    }

    [Fact]
    public void NonceWindow_refuses_replays_until_the_ttl_passes_and_drops_the_oldest_when_full()
    {
        // TTL of 10 minutes and at most two ids. Trace: a at 0:00 is accepted; at 10:00 it is
        // still held, so refused; at 10:01 it has expired and is accepted anew.
        var window = new NonceWindow(TimeSpan.FromMinutes(10), maxEntries: 2, _time);
        Assert.True(window.TryAccept("a"));
        _time.Now += TimeSpan.FromMinutes(10);
        Assert.False(window.TryAccept("a"));
        _time.Now += TimeSpan.FromSeconds(1);
        Assert.True(window.TryAccept("a"));

        // At 10:02 b joins a; at 10:03 c would make three, so the oldest, a, is dropped; a is then
        // accepted again, which drops b, and c, still held, is refused.
        _time.Now += TimeSpan.FromSeconds(1);
        Assert.True(window.TryAccept("b"));
        _time.Now += TimeSpan.FromSeconds(1);
        Assert.True(window.TryAccept("c"));
        Assert.True(window.TryAccept("a"));
        Assert.False(window.TryAccept("c"));
    }

    [Fact]
    public void InboundEnvelopeVerifier_approves_the_registered_signer_and_names_each_rejection()
    {
        var alice = Identity("alice");
        var directory = new InMemoryPublicKeyDirectory();
        directory.Set("conn-a", "alice", alice.PublicKeyBytes.ToArray());
        // Expects requests from alice in mode flow and reads time from the manual clock; the
        // directory holds alice's key only under connection conn-a.
        var verifier = new InboundEnvelopeVerifier("alice", "flow", directory, Log, _time);
        var signed = Encoding.UTF8.GetBytes("canonical");
        var good = new InboundEnvelopeVerifier.CommonEnvelopeFields(
            To: "bob", RequestId: "r1", RequesterId: "alice", Mode: "flow",
            RequestedAt: _time.Now.ToString("o"), SignerPubkeyBase64: alice.PublicKeyBase64,
            SignatureBase64: alice.SignBase64(signed), SenderServiceIdStamp: "alice", SenderConnectionIdStamp: "conn-a");

        // The unchanged envelope passes and its request id r1 is recorded, which the last
        // assertion relies on.
        Assert.True(verifier.Verify(good, signed).Approved);
        string? Reason(InboundEnvelopeVerifier.CommonEnvelopeFields fields, byte[]? bytes = null)
            => verifier.Verify(fields, bytes ?? signed).Reason;
        // Each case changes one field of the approved envelope: a hub stamp or requester other
        // than alice is untrusted, a wrong mode or an unparsable time is malformed.
        Assert.Equal("untrusted-sender", Reason(good with { SenderServiceIdStamp = "mallory" }));
        Assert.Equal("untrusted-sender", Reason(good with { RequesterId = "mallory" }));
        Assert.Equal("malformed-envelope", Reason(good with { Mode = "token" }));
        Assert.Equal("malformed-envelope", Reason(good with { RequestedAt = "yesterday" }));
        // Six minutes ahead of the manual clock is outside the allowed skew.
        Assert.Equal("clock-skew", Reason(good with { RequestedAt = _time.Now.AddMinutes(6).ToString("o") }));
        // A missing connection stamp, an unknown connection, and a known connection whose
        // registered key differs from the envelope's signer key each get their own reason.
        Assert.Equal("missing-sender-connection-id", Reason(good with { SenderConnectionIdStamp = null }));
        Assert.Equal("sender-not-registered", Reason(good with { SenderConnectionIdStamp = "conn-b" }));
        Assert.Equal("signer-pubkey-mismatch", Reason(good with { SignerPubkeyBase64 = Identity("other").PublicKeyBase64 }));
        // A request id not yet seen, with altered bytes, so the signature check gives the reason;
        // sending the approved r1 envelope again then gives replay.
        Assert.Equal("bad-signature", Reason(good with { RequestId = "r2" }, Encoding.UTF8.GetBytes("canonicaL")));
        Assert.Equal("replay", Reason(good));
    }

    [Fact]
    public void RegisterModuleHandler_stores_a_verified_key_and_signs_its_answer()
    {
        var alice = Identity("alice");
        var bob = Identity("bob");
        var directory = new InMemoryPublicKeyDirectory();
        // bob's handler, which stores verified keys in the directory under the hub's connection
        // stamp and the requester id.
        var handler = new RegisterModuleHandler("bob", bob, directory, Log, _time);
        // Builds a request from alice signed over the canonical bytes for target; each request id
        // gets its own stamp conn-<id>, so a key stored by any case can be found by id. tamper
        // edits the fields after signing.
        JsonElement Request(string requestId, string target, DateTimeOffset at, Action<Dictionary<string, object?>>? tamper = null)
        {
            var requestedAt = at.ToString("o");
            var fields = new Dictionary<string, object?>
            {
                ["requestId"] = requestId, ["requesterId"] = "alice", ["requestedAt"] = requestedAt,
                ["signerPubkey"] = alice.PublicKeyBase64,
                ["signature"] = alice.SignBase64(CrossModuleCanonical.BuildRegisterModuleRequest(
                    target, requestId, "alice", requestedAt, alice.PublicKeyBase64)),
                ["_senderServiceId"] = "alice", ["_senderConnectionId"] = "conn-" + requestId
            };
            tamper?.Invoke(fields);
            return JsonSerializer.SerializeToElement(fields);
        }

        // bob's signature over one byte does not verify against alice's key in signerPubkey.
        Assert.Equal("bad-signature", handler.Handle(Request("r1", "bob", _time.Now,
            f => f["signature"] = bob.SignBase64(new byte[1]))).Reason);
        // Signed with carol as target, so the signature does not verify for bob.
        Assert.Equal("bad-signature", handler.Handle(Request("r2", "carol", _time.Now)).Reason);
        // Six minutes in the past is refused just as six ahead is.
        Assert.Equal("clock-skew", handler.Handle(Request("r3", "bob", _time.Now.AddMinutes(-6))).Reason);
        Assert.Equal("missing-field", handler.Handle(Request("r4", "bob", _time.Now, f => f.Remove("signerPubkey"))).Reason);
        // None of the refused requests stored a key under its connection id.
        foreach (var id in new[] { "r1", "r2", "r3", "r4" }) Assert.Null(directory.Get("conn-" + id, "alice"));

        // Approved: alice's key is stored under conn-r5, and the result carries a respondedAt time
        // and bob's signature over the response canonical bytes, rebuilt here from those values
        // and checked with bob's public key.
        var result = handler.Handle(Request("r5", "bob", _time.Now));
        Assert.True(result.Approved);
        Assert.Equal(alice.PublicKeyBytes.ToArray(), directory.Get("conn-r5", "alice"));
        var answer = CrossModuleCanonical.BuildRegisterModuleResponse(
            requesterId: "alice", requestId: "r5", responderId: "bob",
            respondedAt: result.RespondedAt!, responderPubKeyB64: bob.PublicKeyBase64);
        Assert.True(Ed25519Verifier.Verify(bob.PublicKeyBytes.ToArray(), answer, Convert.FromBase64String(result.SignatureBase64!)));
    }
}
