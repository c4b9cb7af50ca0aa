/*
 * String helpers for normalizing tokens and building cryptographically random strings.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DalriNex.MiveRen.JobCode.Dependancies;
public static partial class StringEx
{

    public static string EvoNormalize(this string s)
    {
        // Trimming before the replace stops edge whitespace from turning into underscores, so " a
        // b " becomes "A_B".
        return WhitespaceRegex().Replace(s.ToUpperInvariant().Trim(), "_");
    }

    [GeneratedRegex("\\s+")]
    private static partial Regex WhitespaceRegex();



    public static string GenerateRandom(int length = 32, string allowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-=#")
    {
        // Each character is drawn uniformly from allowedChars.
        return RandomNumberGenerator.GetString(allowedChars.AsSpan(), length);
    }
}
