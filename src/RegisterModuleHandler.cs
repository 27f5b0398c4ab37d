/*
 * Turns one inbound register-module envelope into a Result that either names a rejection reason or
 * carries the signed reply fields. Handle runs its checks in a fixed order and stops at the first
 * failure, logging it and echoing whatever requestId and requesterId it could read so the caller
 * can still address an answer. The peer's pubkey is written to the shared directory, which the
 * sending side reads, only once every check has passed. The reply is then signed with the local
 * identity.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Receiver-side handling of a <c>register-module</c> request, invoked from
/// the hub client's inbound dispatch.
///
/// Sequence:
///   1. Pull requestId / requesterId / requestedAt / signerPubkey / signature
///      out of the envelope.
///   2. Cross-check envelope requesterId with the hub-stamped
///      sender serviceId, require the hub-stamped sender connection id and
///      check the request timestamp against the allowed clock skew.
///   3. Decode pubkey, verify Ed25519 sig over
///      <see cref="CrossModuleCanonical.BuildRegisterModuleRequest"/>.
///   4. Stash the pubkey in the supplied
///      <see cref="ICrossModulePublicKeyDirectory"/> keyed by
///      <c>(senderConnectionId, envelope.requesterId)</c>.
///   5. Return a signed response object (caller wraps it in the IPC frame).
/// </summary>
public sealed class RegisterModuleHandler
{
    /// <summary>
    /// Used as targetId in the request canonical and as responderId in the response canonical, so a
    /// request signed for a different target service fails verification here.
    /// </summary>
    private readonly string _localServiceId;
    private readonly ModuleIdentity _localIdentity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    /// <summary>
    /// Applies in both directions around the local clock; the default is five minutes.
    /// </summary>
    private readonly TimeSpan _maxClockSkew;
    private readonly TimeProvider _time;
    private readonly CatalogLogger _log;

    /// <summary>
    /// Reject leaves the three reply fields null; Approve fills every field. The inbound dispatcher
    /// falls back to its own parsed requestId and requesterId when these are null.
    /// </summary>
    public sealed record Result(
        bool Approved,
        string? Reason,
        string? RequesterId,
        string? RequestId,
        string? RespondedAt,
        string? ResponderPubkeyBase64,
        string? SignatureBase64)
    {
        public static Result Reject(string reason, string? requesterId = null, string? requestId = null)
            => new(false, reason, requesterId, requestId, null, null, null);

        public static Result Approve(
            string requesterId,
            string requestId,
            string respondedAt,
            string responderPubkey,
            string signature)
            => new(true, null, requesterId, requestId, respondedAt, responderPubkey, signature);
    }

    public RegisterModuleHandler(
        string localServiceId,
        ModuleIdentity localIdentity,
        ICrossModulePublicKeyDirectory peerDirectory,
        CatalogLogger log,
        TimeProvider? time = null,
        TimeSpan? maxClockSkew = null)
    {
        _localServiceId = localServiceId;
        _localIdentity = localIdentity;
        _peerDirectory = peerDirectory;
        _log = log;
        _time = time ?? TimeProvider.System;
        _maxClockSkew = maxClockSkew ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Each rejection shown here is returned as a Result rather than thrown.
    /// </summary>
    public Result Handle(JsonElement envelope)
    {
        var requestId = TryReadString(envelope, "requestId");
        var requesterId = TryReadString(envelope, "requesterId");
        var requestedAt = TryReadString(envelope, "requestedAt");
        var signerPubkeyB64 = TryReadString(envelope, "signerPubkey");
        var signatureB64 = TryReadString(envelope, "signature");
        // The two underscore-prefixed fields come from the hub stamp, not from the requester.
        var senderServiceId = TryReadString(envelope, "_senderServiceId");
        var senderConnectionId = TryReadString(envelope, "_senderConnectionId");

        // Empty strings count as missing, the same as absent or non-string fields, so requesterId
        // and requestId in this rejection may be null.
        if (string.IsNullOrEmpty(requestId) ||
            string.IsNullOrEmpty(requesterId) ||
            string.IsNullOrEmpty(requestedAt) ||
            string.IsNullOrEmpty(signerPubkeyB64) ||
            string.IsNullOrEmpty(signatureB64))
        {
            _log.Warn("register-module: rejected — missing-field");
            return Result.Reject("missing-field", requesterId, requestId);
        }

        // If the hub did not stamp a sender serviceId, this cross-check is skipped; only a present
        // value that differs rejects.
        if (!string.IsNullOrEmpty(senderServiceId) && senderServiceId != requesterId)
        {
            _log.Warn($"register-module: rejected — requesterId='{requesterId}' but _senderServiceId='{senderServiceId}'");
            return Result.Reject("requester-mismatch", requesterId, requestId);
        }

        // The directory key includes the connection id, so without it there is nowhere to store
        // the pubkey.
        if (string.IsNullOrEmpty(senderConnectionId))
        {
            _log.Warn($"register-module: rejected — missing _senderConnectionId for requesterId='{requesterId}'");
            return Result.Reject("missing-sender-connection-id", requesterId, requestId);
        }

        if (!DateTimeOffset.TryParse(requestedAt, out var requestedAtParsed))
        {
            _log.Warn($"register-module: rejected — bad-timestamp");
            return Result.Reject("bad-timestamp", requesterId, requestId);
        }

        // Default ±5 min clock skew accommodates host clock resets / NTP
        // jitter; routine cross-host drift is single-digit seconds.
        var nowTs = _time.GetUtcNow();
        // Example: a request stamped six minutes ahead gives a skew of minus six minutes; Duration
        // makes it six, which exceeds five and is rejected. Exactly five minutes passes because
        // the test is strict.
        var skew = nowTs - requestedAtParsed;
        if (skew.Duration() > _maxClockSkew)
        {
            _log.Warn($"register-module: rejected — clock-skew (request={requestedAtParsed:o}, now={nowTs:o})");
            return Result.Reject("clock-skew", requesterId, requestId);
        }

        byte[] peerPubBytes;
        byte[] sigBytes;
        try
        {
            peerPubBytes = Convert.FromBase64String(signerPubkeyB64);
            sigBytes     = Convert.FromBase64String(signatureB64);
        }
        catch (FormatException)
        {
            _log.Warn($"register-module: rejected — bad-base64");
            return Result.Reject("bad-base64", requesterId, requestId);
        }

        // Only the key length is checked here; the signature bytes go to the verifier as decoded.
        if (peerPubBytes.Length != 32)
        {
            _log.Warn($"register-module: rejected — bad-pubkey-length ({peerPubBytes.Length})");
            return Result.Reject("bad-pubkey-length", requesterId, requestId);
        }

        // Built from the received requestedAt string rather than the parsed value, so the bytes
        // match exactly what the sender signed.
        var canonical = CrossModuleCanonical.BuildRegisterModuleRequest(
            targetId:    _localServiceId,
            requestId:   requestId,
            requesterId: requesterId,
            requestedAt: requestedAt,
            pubKeyBase64: signerPubkeyB64);

        // Verify BEFORE persisting, so the directory never holds an
        // unverified pubkey.
        if (!Ed25519Verifier.Verify(peerPubBytes, canonical, sigBytes))
        {
            _log.Warn($"register-module: rejected — bad-signature for requesterId='{requesterId}'");
            return Result.Reject("bad-signature", requesterId, requestId);
        }

        // Replaces any earlier key for this connection and requester pair.
        _peerDirectory.Set(senderConnectionId, requesterId, peerPubBytes);
        _log.Info($"register-module: accepted for requesterId='{requesterId}' on connection='{senderConnectionId}'");

        // The round-trip "o" string is both signed and returned, so the requester can rebuild
        // identical canonical bytes from the response.
        var respondedAt = _time.GetUtcNow().ToString("o");
        var responderPubB64 = _localIdentity.PublicKeyBase64;
        var respCanonical = CrossModuleCanonical.BuildRegisterModuleResponse(
            requesterId:        requesterId,
            requestId:          requestId,
            responderId:        _localServiceId,
            respondedAt:        respondedAt,
            responderPubKeyB64: responderPubB64);
        // The requester checks this signature against the responderPubkey sent alongside it before
        // storing that key.
        var responseSigB64 = _localIdentity.SignBase64(respCanonical);

        return Result.Approve(requesterId, requestId, respondedAt, responderPubB64, responseSigB64);
    }

    /// <summary>
    /// A value that is present but not a JSON string, such as a numeric requestId, reads as null
    /// and so ends as missing-field.
    /// </summary>
    private static string? TryReadString(JsonElement obj, string field)
    {
        // JsonElement.TryGetProperty throws if the element is not a JSON object.
        if (!obj.TryGetProperty(field, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }
}
