using System.Text.Json;

namespace Catalog.ModuleIpc;

/// <summary>
/// The exact bytes signed in the <c>register-module</c> handshake: UTF-8 compact JSON with a fixed
/// key order, so the same values always give the same bytes and no value can run into its
/// neighbour. The leading <c>label</c> keeps a request's signature from verifying as a response's.
/// </summary>
public static class CrossModuleCanonical
{
    public static byte[] BuildRegisterModuleRequest(
        string targetId, string requestId, string requesterId, string requestedAt, string pubKeyBase64)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            label = "register-module-request",
            to = targetId,
            requestId,
            requesterId,
            requestedAt,
            signerPubkey = pubKeyBase64
        });

    public static byte[] BuildRegisterModuleResponse(
        string requesterId, string requestId, string responderId, string respondedAt, string responderPubKeyB64)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            label = "register-module-response",
            requesterId,
            requestId,
            responderId,
            respondedAt,
            responderPubkey = responderPubKeyB64
        });
}
