using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Catalog.ModuleIpc;

/// <summary>
/// Ed25519 signature check with BouncyCastle, the library <see cref="ModuleIdentity"/> signs with.
/// A malformed key or signature, or one of the wrong length, gives false and never throws.
/// </summary>
public static class Ed25519Verifier
{
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize ||
            signature.Length != Ed25519.SignatureSize)
            return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            // A 32-byte value that is not a point on the curve is refused by the key constructor.
            return false;
        }
    }
}
