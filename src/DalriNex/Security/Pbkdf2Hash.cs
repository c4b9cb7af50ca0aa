/*
 * Hash draws a new salt on each call, so hashing the same text twice gives different results.
 * Verification derives again with the stored salt and compares in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalriNex.Security;

/// <summary>
/// PBKDF2 (HMAC-SHA256) with a random 16-byte salt; hash and salt are base64 text.
/// </summary>
public class Pbkdf2Hash : IHash
{
    private const int Iterations = 100_000;
    /// <summary>
    /// With one iteration, fast mode is a single salted HMAC-SHA256 pass.
    /// </summary>
    private const int FastIterations = 1;
    private const int HashSize = 32;
    private const int SaltSize = 16;

    public HashResult Hash(string text, bool fast = false)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new HashResult(Convert.ToBase64String(Derive(text, salt, fast)), Convert.ToBase64String(salt));
    }

    public bool CompareTextAndHash(string text, string hash, string salt, bool fast = false)
    {
        // FixedTimeEquals also returns false when the lengths differ, for example for a hash
        // stored with another size.
        return CryptographicOperations.FixedTimeEquals(Derive(text, Convert.FromBase64String(salt), fast), Convert.FromBase64String(hash));
    }

    private static byte[] Derive(string text, byte[] salt, bool fast)
    {
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(text), salt, fast ? FastIterations : Iterations, HashAlgorithmName.SHA256, HashSize);
    }
}
