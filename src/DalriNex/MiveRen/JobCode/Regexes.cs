/*
 * Source-generated regexes; SpaceMatch matches each run of one or more whitespace characters.
 */
using System.Text.RegularExpressions;

namespace DalriNex.MiveRen.JobCode;

public static partial class Regexes
{
    [GeneratedRegex(@"\s+")]
    public static partial Regex SpaceMatch();
}
