/*
 * Parser for standard Python tracebacks built on BaseMultilineParser. A "Traceback (most recent
 * call last):" line opens a block. Each indented "File" line must be followed by one code line,
 * and an unindented "Name:" exception line closes the block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Agent.Plugins.Tail.Parsers.Implementation;

namespace Agent.Plugins.Tail.Parsers;

/// <summary>
/// Standard Python traceback parser.
/// </summary>
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public partial class PythonParser : BaseMultilineParser, IMultilineParser
{
    private static readonly List<ParseRule> _stateRuleList =
    [
        new()
        {
            StateName = ParseRule.StartStateName,
            MatchRegex = TracebackPattern(),
            NextState = "python"
        },
        new()
        {
            StateName = "python",
            MatchRegex = FilePattern(),
            NextState = "python_code"
        },
        new()
        {
            StateName = "python_code",
            MatchRegex = CodePattern(),
            NextState = "python"
        },
        new()
        {
            StateName = "python",
            MatchRegex = MessagePattern(),
            NextState = ParseRule.StartStateName
        }
    ];

    /// <summary>
    /// Create new instance of <see cref="PythonParser"/>.
    /// </summary>
    public PythonParser() : base(_stateRuleList)
    {
    }

    [GeneratedRegex(@"^Traceback \(most recent call last\):")]
    private static partial Regex TracebackPattern();

    [GeneratedRegex(@"^[\t ]+File ")]
    private static partial Regex FilePattern();

    [GeneratedRegex(@"[^\t ]")]
    private static partial Regex CodePattern();

    [GeneratedRegex(@"^(?:[^\s.():]+\.)*[^\s.():]+:")]
    private static partial Regex MessagePattern();
}
