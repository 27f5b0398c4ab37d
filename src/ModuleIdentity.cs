using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Ed25519 module identity: 32-byte seed persisted to disk; public key is
/// derived. Signs the cross-module protocol messages an executor originates
/// (registration + URL-effect requests). Ed25519 specifically (not ECDSA).
///
/// Cross-platform: uses managed <see cref="CryptographicOperations.ZeroMemory"/>
/// for in-memory zeroize and <see cref="File.SetUnixFileMode"/> for
/// first-creation perms on POSIX. The seed must never leave the creating
/// process or reach a log.
/// </summary>
public sealed class ModuleIdentity
{
    private readonly string _path;
    private readonly CatalogLogger _log;
    private byte[] _privateSeed;
    private byte[] _publicKey;

    private const int SeedLen = 32;
    private const int PubLen  = 32;

    private ModuleIdentity(string path, CatalogLogger log, byte[] privateSeed, byte[] publicKey)
    {
        _path = path;
        _log = log;
        _privateSeed = privateSeed;
        _publicKey = publicKey;
    }

    public string PublicKeyBase64 => Convert.ToBase64String(_publicKey);
    public ReadOnlySpan<byte> PublicKeyBytes => _publicKey;

    /// <summary>Sign a payload with Ed25519 and return a base64 signature.</summary>
    public string SignBase64(ReadOnlySpan<byte> payload)
    {
        var signer = new Ed25519Signer();
        // The key parameters are rebuilt from the seed on every call; after Zeroize the seed is
        // empty and this constructor cannot succeed.
        var keyParams = new Ed25519PrivateKeyParameters(_privateSeed, 0);
        signer.Init(forSigning: true, keyParams);
        // BouncyCastle's BlockUpdate takes an array, so the span is copied; that copy is not
        // zeroed.
        var bytes = payload.ToArray();
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var sig = signer.GenerateSignature();
        return Convert.ToBase64String(sig);
    }

    public static ModuleIdentity LoadOrCreate(string path, CatalogLogger log)
    {
        if (File.Exists(path))
        {
            var raw = File.ReadAllBytes(path);
            // The file layout is the 32-byte seed followed by the 32-byte public key, 64 bytes in
            // total; any other length is refused rather than reinterpreted.
            if (raw.Length != SeedLen + PubLen)
                throw new InvalidDataException($"module-id file at {path} has unexpected length {raw.Length}");
            var seed = raw.AsSpan(0, SeedLen).ToArray();
            var pub  = raw.AsSpan(SeedLen, PubLen).ToArray();
            // Consistency check: derived pub must match stored pub, else a
            // truncated/corrupted seed would sign bytes nobody can verify and
            // we'd fail closed at runtime with an opaque error.
            var derived = new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded();
            if (!((ReadOnlySpan<byte>)derived).SequenceEqual(pub))
                throw new InvalidDataException("module-id pub does not match seed — refusing to load");
            log.Info($"Module identity loaded from {path}");
            return new ModuleIdentity(path, log, seed, pub);
        }

        // A new identity is created only when no file exists; an unreadable or corrupt file throws
        // and is never overwritten.
        var newSeed = RandomNumberGenerator.GetBytes(SeedLen);
        try
        {
            var pubKey = new Ed25519PrivateKeyParameters(newSeed, 0).GeneratePublicKey().GetEncoded();
            var fileBytes = new byte[SeedLen + PubLen];
            Buffer.BlockCopy(newSeed, 0, fileBytes, 0, SeedLen);
            Buffer.BlockCopy(pubKey, 0, fileBytes, SeedLen, PubLen);
            try
            {
                AtomicWriteWithStrictPerms(path, fileBytes);
            }
            finally
            {
                // Only the combined file buffer is wiped here; newSeed stays alive because the
                // returned identity keeps it.
                CryptographicOperations.ZeroMemory(fileBytes);
            }
            log.Info($"Module identity created at {path}");
            return new ModuleIdentity(path, log, newSeed, pubKey);
        }
        catch
        {
            // The seed is wiped only on failure; on success it becomes the identity's live key.
            CryptographicOperations.ZeroMemory(newSeed);
            throw;
        }
    }

    private static void AtomicWriteWithStrictPerms(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp file has a fixed name, so two processes creating the same identity at the same
        // moment would both write to it.
        var tempPath = path + ".tmp";
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Owner read/write only (0600) on POSIX, set on the open handle before the seed is
            // written, so neither the umask nor a leftover temp file widens it; a failure throws
            // and nothing is moved into place.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(fs.SafeFileHandle, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            fs.Write(bytes, 0, bytes.Length);
            // Flushing to disk before the rename keeps a crash from leaving a renamed but empty
            // key file.
            fs.Flush(flushToDisk: true);
        }
        // Atomic replace of any existing file.
        if (OperatingSystem.IsWindows())
        {
            if (File.Exists(path))
            {
                // File.Move without overwrite fails when the target exists, so Windows uses
                // File.Replace for an existing file.
                File.Replace(tempPath, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        else
        {
            File.Move(tempPath, path, overwrite: true);
        }
    }

    /// <summary>Zero the in-memory private seed. Call before disposing if the identity is short-lived.</summary>
    public void Zeroize()
    {
        CryptographicOperations.ZeroMemory(_privateSeed);
        CryptographicOperations.ZeroMemory(_publicKey);
        _privateSeed = Array.Empty<byte>();
        _publicKey   = Array.Empty<byte>();
    }
}
