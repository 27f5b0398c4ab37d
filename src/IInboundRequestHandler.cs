using System.Text.Json;

namespace Catalog.ModuleIpc;

/// <summary>
/// Handles an inbound cross-module registry-request for one mode
/// (e.g. "flow", "token"). The request element is passed as received,
/// including requestId, mode, requestedAt and signature, so implementations
/// can recompute and check the signed canonical themselves.
/// </summary>
public interface IInboundRequestHandler
{
    string Mode { get; }
    /// <summary>
    /// Implementations verify the signature themselves; the client only looks up the handler by
    /// mode.
    /// </summary>
    Task<InboundResult> HandleAsync(JsonElement request);
}
