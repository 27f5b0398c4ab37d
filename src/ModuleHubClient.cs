using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Cross-module IPC client over the dashboard hub. Requests and responses use
/// the <c>registry-request</c> / <c>registry-response</c> wire envelopes on a
/// single hub connection, independent of the request mode.
/// </summary>
public sealed class ModuleHubClient : IAsyncDisposable
{
    private readonly string _localServiceId;
    private readonly ModuleIdentity _identity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    private readonly Func<string, string, bool, Exception> _exceptionFactory;
    private readonly CatalogLogger _log;
    private readonly HubConnection _hub;
    private readonly RegisterModuleHandler _registerModuleHandler;
    private readonly Dictionary<string, IInboundRequestHandler> _handlers =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _moduleRegisteredOnPeer =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _moduleRegisterGate = new(1, 1);

    /// <summary>
    /// Both request and response envelopes travel on the one hub connection; the hub routes them by
    /// these type strings.
    /// </summary>
    private const string RequestType = "registry-request";
    private const string ResponseType = "registry-response";

    public ModuleHubClient(
        int dashboardPort,
        string localServiceId,
        ModuleIdentity identity,
        ICrossModulePublicKeyDirectory peerDirectory,
        CatalogLogger log,
        Func<string, string, bool, Exception> exceptionFactory,
        bool handleInboundRequests,
        TimeProvider? time = null,
        bool disableLoop = false)
    {
        _localServiceId = localServiceId;
        _identity = identity;
        _peerDirectory = peerDirectory;
        _exceptionFactory = exceptionFactory;
        _log = log;
        _registerModuleHandler = new RegisterModuleHandler(
            localServiceId: localServiceId,
            localIdentity: identity,
            peerDirectory: peerDirectory,
            log: log,
            time: time);
        // Inbound requests are only dispatched when handleInboundRequests is true; otherwise a
        // module can send but never answers a registry-request.
        _hub = new HubConnection(
            dashboardPort: dashboardPort,
            localServiceId: localServiceId,
            requestType: RequestType,
            responseType: ResponseType,
            supportsIntentRequests: true,
            log: log,
            exceptionFactory: exceptionFactory,
            inboundHandler: handleInboundRequests ? HandleInboundRequestAsync : null,
            time: time,
            disableLoop: disableLoop);
        // A (re)connect hands us a brand-new connectionId that the peer
        // hasn't seen a register-module for yet — its pubkey directory
        // is keyed by connectionId, so the next send must re-handshake.
        // Clear the cache on every lifecycle boundary.
        _hub.Connected += ResetPeerRegistrations;
        _hub.Disconnected += ResetPeerRegistrations;
    }

    public bool IsConnected => _hub.IsConnected;

    /// <summary>
    /// Registers an inbound-request handler for a mode other than
    /// <c>register-module</c>. Modules serving extra modes (the executor's
    /// <c>"flow"</c>) call this right after construction; handlers must be
    /// registered BEFORE any registry-request can arrive.
    /// </summary>
    public void RegisterHandler(IInboundRequestHandler handler)
        => _handlers[handler.Mode] = handler;

    // Called by _hub.Connected/Disconnected, so it only clears the cache and
    // never blocks.
    private void ResetPeerRegistrations()
    {
        lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer.Clear();
    }

    public async Task<JsonElement> SendRequestAsync(
        string peer,
        string mode,
        Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?>? extras,
        CancellationToken ct = default)
    {
        // The handshake runs before every send, but after the first success it is a cached lookup
        // until a reconnect clears the cache.
        await EnsureModuleRegisteredAsync(peer, ct);
        var response = await SendSignedAsync(peer, mode, canonicalBuilder, extras, ct);

        // A peer that still caches our pubkey passes straight through. A peer that
        // restarted has forgotten us; re-run the handshake and retry once. A second
        // consecutive failure surfaces to the caller instead of looping forever.
        if (TryGetString(response, "status") != "approved" &&
            TryGetString(response, "reason") == "sender-not-registered")
        {
            _log.Info($"Dashboard hub: '{peer}' no longer recognises this module (peer restart?) — re-running register-module and retrying once");
            // Dropping the cache entry is what forces EnsureModuleRegisteredAsync to send a fresh
            // register-module instead of returning on the fast path.
            lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer.Remove(peer);
            await EnsureModuleRegisteredAsync(peer, ct);
            // The retry goes through SendSignedAsync, so it gets a new requestId and requestedAt
            // and is signed again rather than replayed.
            response = await SendSignedAsync(peer, mode, canonicalBuilder, extras, ct);
        }

        ThrowIfNotApproved(response);
        return response;
    }

    private async Task<JsonElement> SendSignedAsync(
        string peer,
        string mode,
        Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?>? extras,
        CancellationToken ct)
    {
        // The canonical bytes have to be built from this exact requestId and requestedAt, because
        // the peer rebuilds them from the envelope fields to check the signature.
        var (requestId, requestedAt) = _hub.NewRequestEnvelope();
        var canonical = canonicalBuilder(requestId, requestedAt);
        var envelope = NewEnvelope(peer, mode, requestId, requestedAt, canonical, extras);
        return await _hub.SendAndAwaitAsync(requestId, peer, envelope, ct);
    }

    private Dictionary<string, object?> NewEnvelope(
        string peer, string mode,
        string requestId, string requestedAt,
        byte[] canonical,
        IReadOnlyDictionary<string, object?>? extras)
    {
        var envelope = new Dictionary<string, object?>
        {
            ["type"] = RequestType,
            ["to"] = peer,
            ["requestId"] = requestId,
            ["requesterId"] = _localServiceId,
            ["mode"] = mode,
            ["requestedAt"] = requestedAt,
            ["signature"] = _identity.SignBase64(canonical),
            ["signerPubkey"] = _identity.PublicKeyBase64
        };
        if (extras is not null)
        {
            // Extras go AFTER the standard envelope fields, so an extra can never
            // overwrite signature/signerPubkey/requestedAt (which would invalidate
            // the canonical bytes the signature was computed over). Callers must
            // already have included everything in `canonical`.
            foreach (var (k, v) in extras)
                if (!envelope.ContainsKey(k)) envelope[k] = v;
        }
        return envelope;
    }

    /// <summary>
    /// Lazily push our pubkey at a peer so it can verify our requests. Cached
    /// per peerId until a reconnect clears it. Idempotent — peers replace by
    /// (connectionId, serviceId) rather than duplicating, so concurrent calls
    /// are safe (though we still serialise here to keep wire traffic tidy).
    /// </summary>
    public async Task EnsureModuleRegisteredAsync(string peerServiceId, CancellationToken ct = default)
    {
        // Fast path: already known-registered for this connection.
        if (IsPeerRegistered(peerServiceId)) return;

        // A cancelled wait throws before the try block, so Release only runs for callers that
        // actually hold the gate.
        await _moduleRegisterGate.WaitAsync(ct);
        try
        {
            // Re-check under the gate — another caller may have completed
            // the handshake while we were waiting.
            if (IsPeerRegistered(peerServiceId)) return;

            var (requestId, requestedAt) = _hub.NewRequestEnvelope();
            var pubKeyB64 = _identity.PublicKeyBase64;
            var canonical = CrossModuleCanonical.BuildRegisterModuleRequest(
                peerServiceId, requestId, _localServiceId, requestedAt, pubKeyB64);
            var envelope = NewEnvelope(
                peerServiceId, "register-module", requestId, requestedAt, canonical,
                new Dictionary<string, object?> { ["requiresUserInteraction"] = false });

            var response = await _hub.SendAndAwaitAsync(requestId, peerServiceId, envelope, ct);
            // The status is checked first, so a rejection keeps its own reason instead of being
            // reported as a malformed response.
            ThrowIfNotApproved(response);

            // Verify the response against the SAME pubkey we'll write into the
            // directory, so a misbound peer can't substitute a pubkey we
            // haven't checked.
            var responderPubkeyB64 = TryGetString(response, "responderPubkey");
            var respondedAt = TryGetString(response, "respondedAt");
            var responseSig = TryGetString(response, "signature");
            if (string.IsNullOrEmpty(responderPubkeyB64) ||
                string.IsNullOrEmpty(respondedAt) ||
                string.IsNullOrEmpty(responseSig))
            {
                throw _exceptionFactory(
                    "malformed-response",
                    $"register-module response from '{peerServiceId}' missing responderPubkey / respondedAt / signature",
                    false);
            }
            byte[] responderPub;
            byte[] sigBytes;
            try
            {
                responderPub = Convert.FromBase64String(responderPubkeyB64);
                sigBytes = Convert.FromBase64String(responseSig);
            }
            catch (FormatException)
            {
                throw _exceptionFactory(
                    "bad-base64",
                    $"register-module response from '{peerServiceId}' carries malformed base64",
                    false);
            }
            // Ed25519 public keys are 32 bytes, and a key of any other length cannot be verified.
            if (responderPub.Length != 32)
            {
                throw _exceptionFactory(
                    "bad-pubkey-length",
                    $"register-module response pubkey from '{peerServiceId}' is {responderPub.Length} bytes (expected 32)",
                    false);
            }
            // The canonical bytes are rebuilt locally from our own ids and requestId, so the
            // signature also ties the response to this particular request.
            var respCanonical = CrossModuleCanonical.BuildRegisterModuleResponse(
                requesterId: _localServiceId,
                requestId:   requestId,
                responderId: peerServiceId,
                respondedAt: respondedAt,
                responderPubKeyB64: responderPubkeyB64);
            if (!Ed25519Verifier.Verify(responderPub, respCanonical, sigBytes))
            {
                throw _exceptionFactory(
                    "bad-signature",
                    $"register-module response from '{peerServiceId}' signature does not verify against declared pubkey",
                    false);
            }

            // Now that the response is verified, write the verified pubkey
            // against the hub-stamped sender connection.
            var senderConnectionId = TryGetString(response, "_senderConnectionId");
            // The directory is keyed by the connection id the hub stamped, not by anything the
            // peer declared, so a pubkey stays bound to the connection that proved it.
            if (string.IsNullOrEmpty(senderConnectionId))
            {
                throw _exceptionFactory(
                    "malformed-response",
                    $"register-module response from '{peerServiceId}' missing hub-stamped _senderConnectionId",
                    false);
            }
            _peerDirectory.Set(senderConnectionId, peerServiceId, responderPub);
            // The cache is only marked after the directory write succeeds; every throw above
            // leaves the peer unregistered, so the next send tries again.
            lock (_moduleRegisteredOnPeer) _moduleRegisteredOnPeer[peerServiceId] = true;
            _log.Info($"Dashboard hub: register-module handshake with '{peerServiceId}' complete");
        }
        finally
        {
            _moduleRegisterGate.Release();
        }
    }

    private bool IsPeerRegistered(string peerServiceId)
    {
        lock (_moduleRegisteredOnPeer)
            return _moduleRegisteredOnPeer.TryGetValue(peerServiceId, out var v) && v;
    }

    /// <summary>
    /// Process an inbound <c>registry-request</c>, dispatching to the mode's
    /// handler and always answering with a <c>registry-response</c>. A
    /// malformed envelope with no recoverable <c>requestId</c> still gets a
    /// response (empty requestId).
    /// </summary>
    private async Task HandleInboundRequestAsync(JsonElement root, CancellationToken ct)
    {
        // Every field in root comes from the sender; mode only picks a handler and is never
        // trusted beyond that.
        var mode = TryGetString(root, "mode");
        // requestId/requesterId let error paths still correlate. Never echo
        // anything else from the untrusted body.
        var reqIdForError = TryGetString(root, "requestId") ?? "";
        var requesterIdForError = TryGetString(root, "requesterId") ?? "";

        if (mode == "register-module")
        {
            // register-module is served by the built-in handler, so an entry registered in
            // _handlers under this mode is never reached.
            var result = _registerModuleHandler.Handle(root);
            var fields = result.Approved
                ? new Dictionary<string, object?>
                {
                    ["respondedAt"]       = result.RespondedAt,
                    ["responderPubkey"]   = result.ResponderPubkeyBase64,
                    ["signature"]         = result.SignatureBase64
                }
                : null;
            // The handler's own ids are preferred, with the raw envelope values as a fallback so
            // that even rejections stay correlated.
            await SendResponseAsync(result.RequestId ?? reqIdForError,
                                    result.RequesterId ?? requesterIdForError,
                                    result.Approved ? "approved" : "unavailable",
                                    result.Reason, fields, ct);
            return;
        }

        if (mode is not null && _handlers.TryGetValue(mode, out var handler))
        {
            // The response is only sent once the handler finishes; a handler that throws is
            // answered "unavailable", so the requester does not wait out its timeout.
            InboundResult outcome;
            try { outcome = await handler.HandleAsync(root); }
            catch (Exception ex)
            {
                _log.Warn($"Dashboard hub: handler for mode='{mode}' failed: {ex.Message}");
                outcome = new InboundResult("unavailable");
            }
            await SendResponseAsync(reqIdForError, requesterIdForError,
                outcome.Status, outcome.Reason, outcome.Fields, ct);
            return;
        }

        _log.Warn($"Dashboard hub: unsupported inbound mode='{mode}', responding malformed-envelope");
        await SendResponseAsync(reqIdForError, requesterIdForError,
            "unavailable", reason: "malformed-envelope", fields: null, ct);
    }

    /// <summary>Sends a <c>registry-response</c> to the requester.</summary>
    private Task SendResponseAsync(
        string requestId,
        string requesterId,
        string status,
        string? reason,
        IReadOnlyDictionary<string, object?>? fields,
        CancellationToken ct)
    {
        var envelope = new Dictionary<string, object?>
        {
            ["type"] = ResponseType,
            ["to"] = requesterId,
            ["requestId"] = requestId,
            ["status"] = status
        };
        if (reason is not null) envelope["reason"] = reason;
        if (fields is not null)
            foreach (var (k, v) in fields) envelope[k] = v;

        return _hub.SendRawAsync(envelope, ct);
    }

    /// <summary>
    /// Throws the exception built by the supplied factory if the response's
    /// status isn't "approved".
    /// </summary>
    public void ThrowIfNotApproved(JsonElement response)
    {
        var status = TryGetString(response, "status");
        if (status == "approved") return;
        var reason = TryGetString(response, "reason");
        // The exception kind falls back from reason to status to "unavailable"; the bool tells the
        // caller whether the peer reported failing before-persist.
        throw _exceptionFactory(reason ?? status ?? "unavailable", $"hub IPC not approved (status={status})", ParseBeforePersist(response));
    }

    private static bool ParseBeforePersist(JsonElement response)
        => TryGetString(response, "phase") == "before-persist";

    private static string? TryGetString(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    public async ValueTask DisposeAsync()
    {
        // The hub goes first and fails any EnsureModuleRegisteredAsync still in flight; the gate
        // is disposed only once that call has released it.
        await _hub.DisposeAsync();
        await _moduleRegisterGate.WaitAsync();
        _moduleRegisterGate.Dispose();
    }
}
