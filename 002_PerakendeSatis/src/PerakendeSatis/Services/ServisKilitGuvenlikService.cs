/*
 * Hashes and verifies secrets with ASP.NET Core Identity's PasswordHasher and generates random
 * recovery codes. A fresh object is passed wherever the hasher expects a user.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;

namespace PerakendeSatis.Services;

public class ServisKilitGuvenlikService
{
    private static readonly PasswordHasher<object> PasswordHasher = new();

    public string HashSecret(string value)
    {
        return PasswordHasher.HashPassword(new object(), value);
    }

    public PasswordVerificationResult VerifySecret(string hashedValue, string providedValue)
    {
        return PasswordHasher.VerifyHashedPassword(new object(), hashedValue, providedValue);
    }

    public bool IsSecretValid(string? hashedValue, string? providedValue)
    {
        if (string.IsNullOrWhiteSpace(hashedValue) || string.IsNullOrWhiteSpace(providedValue))
            return false;

        // Only the provided value is trimmed. SuccessRehashNeeded also counts as valid.
        return VerifySecret(hashedValue, providedValue.Trim()) != PasswordVerificationResult.Failed;
    }

    public string GenerateRecoveryCode()
    {
        var bytes = RandomNumberGenerator.GetBytes(12);
        var hex = Convert.ToHexString(bytes);
        // 12 random bytes give 24 hex characters, split into six groups of four joined by hyphens,
        // for example "A1B2-C3D4-...".
        return string.Join("-", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
    }
}
