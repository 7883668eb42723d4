using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace VELSANOR;

/// <summary>
/// Checks the signature of an offline licence key, "&lt;prefix&gt;&lt;payload&gt;.&lt;signature&gt;" with both parts
/// base64url without padding. The signature is ECDSA P-256 with SHA-256 over the ASCII text before
/// the full stop, prefix included, so a key signed as one kind can't pass as the other (IEEE P1363
/// form), made with DorveTra Software's signing key; only its public half is held here.
/// </summary>
internal static class OfflineLicenseKeyVerifier
{
    /// <summary>
    /// DorveTra Software's public key, as SubjectPublicKeyInfo in base64.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUYkqOeV8oQPybnyQRu8E3Y8ex0+2scAlrSY7NWrKgUGQ2/nqqAz7s/iJTpBC0PpYigOeLYnNQuHamXbhetTIiQ==";

    public static bool HasPrefix(string? licenseKey, string prefix)
    {
        return licenseKey is not null && licenseKey.StartsWith(prefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the payload bytes once the key's form and signature are sound; otherwise false with
    /// a message for the failure.
    /// </summary>
    public static bool TryVerify(string? licenseKey, string prefix, out byte[] payload, out string validationError)
    {
        payload = Array.Empty<byte>();
        validationError = string.Empty;

        if (!HasPrefix(licenseKey, prefix))
        {
            validationError = "The licence key does not begin with " + prefix + ".";
            return false;
        }

        var parts = licenseKey![prefix.Length..].Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            validationError = "The licence key is incomplete: it must hold a payload and a signature separated by a full stop.";
            return false;
        }

        byte[] signature;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            payload = Array.Empty<byte>();
            validationError = "The licence key contains characters that are not valid in a licence key.";
            return false;
        }

        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        byte[] signedText = Encoding.ASCII.GetBytes(licenseKey[..(prefix.Length + parts[0].Length)]);
        if (!publicKey.VerifyData(signedText, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            payload = Array.Empty<byte>();
            validationError = "The licence key was not issued by DorveTra Software: its signature does not match.";
            return false;
        }

        return true;
    }
}
