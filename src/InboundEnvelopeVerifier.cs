using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Shared verification pipeline for inbound signed envelopes received by any module that runs the
/// cross-module single-sig handshake. Checks the criteria every front-channel request
/// must clear before its handler runs and its response is signed:
/// <list type="number">
///   <item>envelope <c>_senderServiceId</c> matches the expected sender,</item>
///   <item>envelope <c>mode</c> matches the module's declared handshake mode,</item>
///   <item>envelope <c>requesterId</c> matches that expected sender service-id,</item>
///   <item><c>requestedAt</c> within the allowed clock skew of now (default <c>±5 min</c>),</item>
///   <item>envelope <c>_senderConnectionId</c> stamp present and resolves to a registered key for the expected sender,</item>
///   <item>envelope <c>signerPubkey</c> matches that registered key,</item>
///   <item>Ed25519 signature verifies under that key,</item>
///   <item><c>requestId</c> hasn't been seen before (anti-replay).</item>
/// </list>
/// The envelope's <c>to</c> field is checked by the caller.
/// </summary>
public sealed class InboundEnvelopeVerifier
{
    private readonly string _expectedSenderServiceId;
    private readonly string _expectedMode;
    private readonly ICrossModulePublicKeyDirectory _directory;
    private readonly NonceWindow _nonceWindow;
    private readonly TimeSpan _maxClockSkew;
    private readonly TimeProvider _time;
    private readonly CatalogLogger _log;
    private readonly string _logTag;

    public InboundEnvelopeVerifier(
        string expectedSenderServiceId,
        string expectedMode,
        ICrossModulePublicKeyDirectory directory,
        CatalogLogger log,
        TimeProvider? time = null,
        TimeSpan? maxClockSkew = null,
        TimeSpan? nonceTtl = null,
        int? nonceMaxEntries = null,
        NonceWindow? nonceWindow = null)
    {
        _expectedSenderServiceId = expectedSenderServiceId;
        _expectedMode = expectedMode;
        _directory = directory;
        _log = log;
        // The expected mode doubles as the log prefix, so every warning from this verifier names
        // the handshake it belongs to.
        _logTag = expectedMode;
        _time = time ?? TimeProvider.System;
        _maxClockSkew = maxClockSkew ?? TimeSpan.FromMinutes(5);
        // A supplied nonceWindow replaces the default one, and nonceTtl and nonceMaxEntries are
        // then ignored. The default TTL of 10 minutes equals the full width of the ±5 minute skew
        // window.
        _nonceWindow = nonceWindow ?? new NonceWindow(
            nonceTtl ?? TimeSpan.FromMinutes(10),
            nonceMaxEntries ?? 1000,
            _time);
    }

    /// <summary>Try to parse the envelope's common (signature + routing) fields. Returns null if any are missing.</summary>
    public static CommonEnvelopeFields? TryExtractCommon(JsonElement envelope)
    {
        if (!TryGetString(envelope, "to", out var to)) return null;
        if (!TryGetString(envelope, "requestId", out var requestId)) return null;
        if (!TryGetString(envelope, "requesterId", out var requesterId)) return null;
        if (!TryGetString(envelope, "mode", out var mode)) return null;
        if (!TryGetString(envelope, "requestedAt", out var requestedAt)) return null;
        if (!TryGetString(envelope, "signature", out var signature)) return null;
        if (!TryGetString(envelope, "signerPubkey", out var pubkey)) return null;

        // Both stamps are optional at extraction. A missing or non-string stamp becomes null here,
        // and Verify rejects it later with a specific reason instead of treating the envelope as
        // unparseable.
        string? senderServiceId = envelope.TryGetProperty("_senderServiceId", out var sid)
            && sid.ValueKind == JsonValueKind.String
                ? sid.GetString()
                : null;
        string? senderConnectionId = envelope.TryGetProperty("_senderConnectionId", out var cid)
            && cid.ValueKind == JsonValueKind.String
                ? cid.GetString()
                : null;

        // To is carried through unchecked. Verify does not compare it, so the caller must.
        return new CommonEnvelopeFields(
            To: to,
            RequestId: requestId,
            RequesterId: requesterId,
            Mode: mode,
            RequestedAt: requestedAt,
            SignerPubkeyBase64: pubkey,
            SignatureBase64: signature,
            SenderServiceIdStamp: senderServiceId,
            SenderConnectionIdStamp: senderConnectionId);
    }

    public static bool TryGetString(JsonElement obj, string field, out string value)
    {
        // The out value is assigned on every path, including the failure returns.
        value = "";
        if (!obj.TryGetProperty(field, out var el)) return false;
        if (el.ValueKind != JsonValueKind.String) return false;
        var s = el.GetString();
        // An empty string counts as missing, the same as an absent or non-string field.
        if (string.IsNullOrEmpty(s)) return false;
        value = s;
        return true;
    }

    /// <summary>
    /// Run the verification pipeline against a parsed common envelope and the canonical bytes
    /// (everything except the <c>signature</c> field). Returns an approve/reject decision.
    /// Callers extract their distinct payload fields separately.
    /// </summary>
    public VerifyResult Verify(CommonEnvelopeFields common, byte[] canonicalBytes)
    {
        // 1) envelope `to` is checked by the caller (it knows its own service id).

        // 2) `_senderServiceId` matches the expected sender.
        if (common.SenderServiceIdStamp != _expectedSenderServiceId)
        {
            _log.Warn($"{_logTag}: rejected — _senderServiceId='{common.SenderServiceIdStamp}' is not '{_expectedSenderServiceId}'");
            return VerifyResult.Reject("untrusted-sender");
        }

        // 3) Mode must match this module's declared handshake mode.
        if (common.Mode != _expectedMode)
        {
            _log.Warn($"{_logTag}: rejected — mode='{common.Mode}' is not '{_expectedMode}'");
            // A mode mismatch is reported as malformed-envelope, not untrusted-sender.
            return VerifyResult.Reject("malformed-envelope");
        }

        // 4) requesterId matches the expected sender's service id.
        if (common.RequesterId != _expectedSenderServiceId)
        {
            _log.Warn($"{_logTag}: rejected — requesterId='{common.RequesterId}' does not match expected '{_expectedSenderServiceId}'");
            // requesterId must equal the expected sender, the same value the _senderServiceId
            // stamp was checked against.
            return VerifyResult.Reject("untrusted-sender");
        }

        // 5) requestedAt within ±maxClockSkew of now.
        if (!DateTimeOffset.TryParse(common.RequestedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var requestedAtParsed))
        {
            _log.Warn(_logTag + $": rejected — requestedAt='{common.RequestedAt}' is not a valid timestamp");
            return VerifyResult.Reject("malformed-envelope");
        }
        // Duration() makes the skew absolute, so timestamps in the future are limited the same way
        // as old ones. For example, with requestedAt at 10:00:00, a check at 10:06:00 gives 360s
        // and is rejected, while one at 09:57:00 gives 180s and passes.
        var skew = (_time.GetUtcNow() - requestedAtParsed).Duration();
        if (skew > _maxClockSkew)
        {
            _log.Warn($"{_logTag}: rejected — clock skew {skew.TotalSeconds:F0}s exceeds {_maxClockSkew.TotalSeconds:F0}s");
            return VerifyResult.Reject("clock-skew");
        }

        // 6) Pull the sender's public key from the directory by connection ID stamp.
        if (string.IsNullOrEmpty(common.SenderConnectionIdStamp))
        {
            _log.Warn(_logTag + ": rejected — missing _senderConnectionId stamp");
            return VerifyResult.Reject("missing-sender-connection-id");
        }
        // The lookup is scoped to both the connection stamp and the expected sender, so a key
        // registered for another service on the same connection never matches.
        var registeredPub = _directory.Get(common.SenderConnectionIdStamp, _expectedSenderServiceId);
        if (registeredPub is null)
        {
            _log.Warn($"{_logTag}: rejected — no public key registered for '{_expectedSenderServiceId}' " +
                      $"on connection='{common.SenderConnectionIdStamp}'");
            return VerifyResult.Reject("sender-not-registered");
        }

        // 7) Envelope's claimed pubkey must match the registered one.
        byte[] envPubBytes;
        try
        {
            envPubBytes = Convert.FromBase64String(common.SignerPubkeyBase64);
        }
        catch (FormatException)
        {
            return VerifyResult.Reject("malformed-envelope");
        }
        // Ed25519 public keys are 32 bytes. A decoded key of any other length is rejected before
        // it is compared.
        if (envPubBytes.Length != 32 || !envPubBytes.AsSpan().SequenceEqual(registeredPub))
        {
            _log.Warn(_logTag + $": rejected — signerPubkey does not match registered '{_expectedSenderServiceId}' key");
            return VerifyResult.Reject("signer-pubkey-mismatch");
        }

        // 8) Ed25519 signature verification.
        byte[] sigBytes;
        try
        {
            sigBytes = Convert.FromBase64String(common.SignatureBase64);
        }
        catch (FormatException)
        {
            return VerifyResult.Reject("malformed-envelope");
        }
        // This verifies under the registered key. Step 7 has already required the envelope's
        // claimed key to be byte-equal to it.
        if (!Ed25519Verifier.Verify(registeredPub, canonicalBytes, sigBytes))
        {
            _log.Warn(_logTag + ": rejected — Ed25519 signature failed to verify");
            return VerifyResult.Reject("bad-signature");
        }

        // 9) Nonce check (anti-replay), performed last so a malformed signed envelope doesn't
        //    accidentally consume a nonce slot.
        if (!_nonceWindow.TryAccept(common.RequestId))
        {
            _log.Warn(_logTag + $": rejected — duplicate requestId='{common.RequestId}'");
            return VerifyResult.Reject("replay");
        }

        // Approval is returned only after every check has passed and the requestId has been
        // recorded in the nonce window.
        return VerifyResult.Approve();
    }

    /// <summary>The seven top-level fields plus two dispatch stamps every inbound envelope must carry.</summary>
    public sealed record CommonEnvelopeFields(
        string To,
        string RequestId,
        string RequesterId,
        string Mode,
        string RequestedAt,
        string SignerPubkeyBase64,
        string SignatureBase64,
        string? SenderServiceIdStamp,
        string? SenderConnectionIdStamp);

    /// <summary>
    /// Reason is null only for approvals. Each rejection carries a short reason code.
    /// </summary>
    public sealed record VerifyResult(bool Approved, string? Reason)
    {
        public static VerifyResult Approve() => new(true, null);
        public static VerifyResult Reject(string reason) => new(false, reason);
    }
}

/// <summary>
/// Outcome of a per-module handler invocation. Modules build one of these — never a raw
/// <c>status</c> string.
/// </summary>
public sealed record InboundResult(
    string Status,
    string? Reason = null,
    IReadOnlyDictionary<string, object?>? Fields = null);

/// <summary>
/// Adapter that lets a handler body run as an <see cref="IInboundRequestHandler"/> without
/// rewriting it as a class. The delegate receives the signed envelope and returns an
/// <see cref="InboundResult"/> directly.
/// </summary>
public sealed class DelegateInboundHandler : IInboundRequestHandler
{
    private readonly Func<JsonElement, Task<InboundResult>> _handle;

    public string Mode { get; }

    public DelegateInboundHandler(string mode, Func<JsonElement, Task<InboundResult>> handle)
    {
        Mode = mode;
        _handle = handle;
    }

    /// <summary>
    /// The delegate is invoked directly, so any exception it throws propagates to the caller
    /// unwrapped.
    /// </summary>
    public Task<InboundResult> HandleAsync(JsonElement request) => _handle(request);
}
