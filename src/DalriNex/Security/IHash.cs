namespace DalriNex.Security;

/// <summary>
/// Salted hashing of secrets. "fast" is for personal tokens: they are long and random, so they
/// need no key stretching, and every live token is hashed and compared on each use.
/// </summary>
public interface IHash
{
    HashResult Hash(string text, bool fast = false);

    bool CompareTextAndHash(string text, string hash, string salt, bool fast = false);
}

public record HashResult(string Hashed, string Salt);
