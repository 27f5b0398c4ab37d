namespace Catalog.ModuleIpc;

/// <summary>
/// Per-module-process directory of peer public keys learned via the
/// <c>register-module</c> IPC message, keyed by
/// (<i>hub-stamped connection ID</i>, serviceId). The connectionId is the id
/// the hub stamped on the envelope as <c>_senderConnectionId</c>; the
/// serviceId is the peer's service id.
///
/// Keying by connectionId as well as serviceId means a peer that restarts
/// under the same serviceId but gets a fresh connection must register again
/// before its requests resolve to a pubkey.
/// </summary>
public interface ICrossModulePublicKeyDirectory
{
    /// <summary>
    /// Pubkey declared by <paramref name="serviceId"/> over the hub
    /// connection identified by <paramref name="connectionId"/>, or null
    /// if unknown.
    /// </summary>
    byte[]? Get(string connectionId, string serviceId);

    /// <summary>
    /// Record a pubkey learned via register-module. Replaces any existing
    /// value for the same (<paramref name="connectionId"/>, serviceId) pair.
    /// </summary>
    void Set(string connectionId, string serviceId, byte[] publicKey);
}
