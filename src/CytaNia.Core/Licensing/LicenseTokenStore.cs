using System.Text;
using System.Text.Json;
using CytaNia.Core.IO;

namespace CytaNia.Core.Licensing;

/// <summary>
/// Reads and writes the signed licence file. A token counts only when its signature verifies and
/// it is bound to this computer's fingerprint. File: {"payload": "&lt;json&gt;", "signature": "&lt;base64&gt;"},
/// the payload holding licenseId, machineIdHash, maskedKey and issuedAtUnix.
/// </summary>
public sealed class LicenseTokenStore
{
    private sealed record SignedFile(string? Payload, string? Signature);

    private sealed record PayloadFields(string? LicenseId, string? MachineIdHash, string? MaskedKey, long IssuedAtUnix);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _path;
    private readonly LicenseVerifier _verifier;
    private readonly Func<string?> _machineIdHash;
    private readonly object _lock = new();
    private (DateTime WriteTime, long Length, LicenseVerificationResult Result)? _cache;

    public LicenseTokenStore(string path, LicenseVerifier verifier, Func<string?> machineIdHash)
    {
        _path = path;
        _verifier = verifier;
        _machineIdHash = machineIdHash;
    }

    /// <summary>
    /// Verifies the stored licence. Cheap to call often: the result is reused while the file is unchanged.
    /// </summary>
    public LicenseVerificationResult LoadVerified()
    {
        lock (_lock)
        {
            try
            {
                var info = new FileInfo(_path);
                if (!info.Exists) return LicenseVerificationResult.Missing();
                if (_cache is { } c && c.WriteTime == info.LastWriteTimeUtc && c.Length == info.Length)
                    return c.Result;
                var result = Verify(File.ReadAllText(_path));
                _cache = (info.LastWriteTimeUtc, info.Length, result);
                return result;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new LicenseVerificationResult(LicenseVerificationStatus.Invalid, null, "The licence file could not be read.");
            }
        }
    }

    /// <summary>
    /// Verifies a signed token received from the licence server and, only when it is valid for this
    /// computer, writes it as the licence file. Returns the verification either way.
    /// </summary>
    public LicenseVerificationResult TryStore(string signedTokenJson)
    {
        var result = Verify(signedTokenJson);
        if (!result.IsValid) return result;
        lock (_lock)
        {
            AtomicFile.Write(_path, Encoding.UTF8.GetBytes(signedTokenJson));
            _cache = null;
        }
        return result;
    }

    private LicenseVerificationResult Verify(string json)
    {
        LicenseToken token;
        try
        {
            var file = JsonSerializer.Deserialize<SignedFile>(json, JsonOptions);
            if (file?.Payload is not { Length: > 0 } payload || file.Signature is not { Length: > 0 } signature)
                return Invalid();
            if (!_verifier.Verify(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature)))
                return Invalid();
            var fields = JsonSerializer.Deserialize<PayloadFields>(payload, JsonOptions);
            if (fields?.LicenseId is null || fields.MachineIdHash is null) return Invalid();
            token = new LicenseToken(fields.LicenseId, fields.MachineIdHash, fields.MaskedKey ?? string.Empty,
                fields.IssuedAtUnix, payload, signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Invalid();
        }

        if (!token.MachineIdHash.Equals(_machineIdHash(), StringComparison.OrdinalIgnoreCase))
            return new LicenseVerificationResult(LicenseVerificationStatus.MachineMismatch, token,
                "This licence belongs to another computer.");
        return new LicenseVerificationResult(LicenseVerificationStatus.Valid, token, "CytaNia is activated.");
    }

    private static LicenseVerificationResult Invalid()
        => new(LicenseVerificationStatus.Invalid, null, "The licence file is damaged or not genuine.");
}
