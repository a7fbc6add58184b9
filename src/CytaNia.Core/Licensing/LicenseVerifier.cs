using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace CytaNia.Core.Licensing;

/// <summary>
/// Checks Ed25519 (RFC 8032) licence signatures against the product's public key.
/// </summary>
public sealed class LicenseVerifier
{
    private readonly Ed25519PublicKeyParameters _publicKey;

    /// <param name="publicKeyBase64">Base64 of the 32-byte public key; a malformed key throws here.</param>
    public LicenseVerifier(string publicKeyBase64)
    {
        var key = Convert.FromBase64String(publicKeyBase64);
        if (key.Length != Ed25519PublicKeyParameters.KeySize)
            throw new ArgumentException("The licence public key must be 32 bytes.", nameof(publicKeyBase64));
        _publicKey = new Ed25519PublicKeyParameters(key, 0);
    }

    public bool Verify(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != Ed25519PublicKeyParameters.KeySize * 2) return false;
        var signer = new Ed25519Signer();
        signer.Init(false, _publicKey);
        signer.BlockUpdate(payload.ToArray(), 0, payload.Length);
        return signer.VerifySignature(signature.ToArray());
    }
}
