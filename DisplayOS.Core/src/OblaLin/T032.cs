namespace OblaLin;

using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Conferência dos comprovantes da licença. A token is <c>payload.signature</c>, both base64url:
/// the payload is the UTF-8 JSON of a <see cref="T030"/> (a licence) or a <see cref="T031"/> (a
/// grant), and the signature is ECDSA P-256 over SHA-256 of the payload bytes, as r‖s (64 bytes).
/// Only the licence server holds the private key; nothing here can make a token.
/// </summary>
public static class T032
{
    private const int ValidDays = 60;
    private static readonly Regex Code = new("^DSOS([A-Z0-9]{4})([A-Z0-9]{4})([A-Z0-9]{4})$", RegexOptions.CultureInvariant);

    /// <summary>O código de ativação no formato DSOS-XXXX-XXXX-XXXX, ou null se não for um.</summary>
    public static string? M0047(string? code)
    {
        // Spaces and dashes are dropped and case is ignored, so a pasted "dsos xxxx-xxxx xxxx" passes.
        var compact = Regex.Replace(code ?? "", @"[\s\-]", "").ToUpperInvariant();
        var m = Code.Match(compact);
        return m.Success ? $"DSOS-{m.Groups[1].Value}-{m.Groups[2].Value}-{m.Groups[3].Value}" : null;
    }

    /// <summary>Identidade estável do computador: o hash do identificador cru.</summary>
    public static string M0050(string rawMachineId)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes("displayos|" + (rawMachineId ?? "")))).ToLowerInvariant();
    }

    /// <summary>Idade da licença em dias, contada de <c>t</c>.</summary>
    public static double M0051(T030 licence, DateTimeOffset now)
        => (now - DateTimeOffset.FromUnixTimeSeconds(licence.t)).TotalDays;

    /// <summary>
    /// Confere a licença. The licence is returned whenever the token can be read, even when it is
    /// refused; ok is true only for a good signature on this machine within 60 days. A default
    /// <paramref name="now"/> skips the date test.
    /// </summary>
    public static (bool ok, T030 licence, string reason) M0052(string? token, string publicKey, string machine, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token)) return (false, null!, "sem licença");
        if (!Open(token!, publicKey, out var payload, out var signed)) return (false, null!, "comprovante ilegível");
        T030? licence;
        try { licence = JsonSerializer.Deserialize<T030>(payload); }
        catch (JsonException) { return (false, null!, "comprovante ilegível"); }
        if (licence == null) return (false, null!, "comprovante ilegível");
        if (!signed) return (false, licence, "assinatura inválida");
        if (licence.m != machine) return (false, licence, "de outro computador");
        if (now != default && M0051(licence, now) > ValidDays) return (false, licence, "vencida");
        return (true, licence, "");
    }

    /// <summary>Confere uma autorização: assinada, deste computador, desta ação e alvo, antes de vencer.</summary>
    public static bool M0053(string? grant, string publicKey, string machine, string action, string target, DateTimeOffset at)
    {
        if (string.IsNullOrEmpty(grant) || !Open(grant!, publicKey, out var payload, out var signed) || !signed) return false;
        T031? g;
        try { g = JsonSerializer.Deserialize<T031>(payload); }
        catch (JsonException) { return false; }
        return g != null && g.m == machine && g.a == action && M0054(g.x ?? "") == target
               && at < DateTimeOffset.FromUnixTimeSeconds(g.e);
    }

    /// <summary>O alvo como as duas pontas o comparam: sem espaços nas bordas e em maiúsculas.</summary>
    public static string M0054(string target) => (target ?? "").Trim().ToUpperInvariant();

    /// <summary>Splits a token and checks its signature; false when it cannot be read at all.</summary>
    private static bool Open(string token, string publicKey, out byte[] payload, out bool signed)
    {
        payload = Array.Empty<byte>();
        signed = false;
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return false;
        byte[] signature;
        try { payload = FromBase64Url(parts[0]); signature = FromBase64Url(parts[1]); }
        catch (FormatException) { return false; }
        signed = Verify(payload, signature, publicKey);
        return true;
    }

    private static bool Verify(byte[] data, byte[] signature, string publicKey)
    {
        try
        {
            // The key is a P-256 SubjectPublicKeyInfo; its last 65 bytes are the point 04‖X‖Y.
            var spki = Convert.FromBase64String(publicKey);
            if (signature.Length != 64 || spki.Length < 65 || spki[spki.Length - 65] != 0x04) return false;
            var point = new ECPoint
            {
                X = spki.AsSpan(spki.Length - 64, 32).ToArray(),
                Y = spki.AsSpan(spki.Length - 32, 32).ToArray()
            };
            using var ecdsa = ECDsa.Create();
            if (ecdsa == null) return false;
            ecdsa.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = point });
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        // Mono has no ECDsa and throws NotImplementedException; a check that cannot run refuses.
        catch (Exception) { return false; }
    }

    private static byte[] FromBase64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }
}
