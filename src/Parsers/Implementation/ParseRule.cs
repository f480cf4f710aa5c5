using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Agent.Plugins.Tail.Parsers.Implementation;

/// <summary>
/// Parse rule.
/// </summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public class ParseRule
{
    /// <summary>
    /// Start state name.
    /// </summary>
    public const string StartStateName = "start_state";

    /// <summary>
    /// State name.
    /// </summary>
    public required string StateName { get; set; }

    /// <summary>
    /// Match regex.
    /// </summary>
    public required Regex MatchRegex { get; set; }

    /// <summary>
    /// Next state name.
    /// </summary>
    public required string NextState { get; set; }
}
