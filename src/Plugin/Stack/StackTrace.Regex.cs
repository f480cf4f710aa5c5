/*
 * Source-generated regular expressions that classify individual lines of .NET, Java and Python
 * stack traces: inner-exception and rethrow end markers, "Caused by"/"Suppressed" headers,
 * omitted-frame counts, traceback headers, file lines and exception-type prefixes.
 */
using System.Text.RegularExpressions;

namespace Agent.Plugins.Tail.Plugin.Stack;

internal partial class LineTypeHandler
{
    [GeneratedRegex(@"^[\t ]+--- End of inner exception stack trace ---$")]
    internal static partial Regex InnerExceptionEndRegex();

    [GeneratedRegex(@"^--- End of stack trace from previous (?x:)location where exception was thrown ---$")]
    internal static partial Regex PreviousStackTraceEndRegex();

    [GeneratedRegex(@"^[\t ]*(?:Caused by|Suppressed):")]
    internal static partial Regex CausedBySuppressedRegex();

    [GeneratedRegex(@"^[\t ]*... \d+ (?:more|common frames omitted)")]
    internal static partial Regex FramesOmittedRegex();

    [GeneratedRegex(@"^Traceback \(most recent call last\):")]
    internal static partial Regex TracebackHeaderRegex();

    [GeneratedRegex(@"^[\t ]+File ")]
    internal static partial Regex FileLineRegex();

    /// <summary>
    /// Finds the first character that is neither a tab nor a space, so other whitespace such as a
    /// newline counts as content.
    /// </summary>
    [GeneratedRegex(@"[^\t ]")]
    internal static partial Regex NonWhitespaceRegex();

    /// <summary>
    /// Needs dot-separated segments without whitespace, dots, parentheses or colons, then a colon:
    /// "System.IO.IOException: Disk full" matches, while "at A.B()" fails at its space.
    /// </summary>
    [GeneratedRegex(@"^(?:[^\s.():]+\.)*[^\s.():]+:")]
    internal static partial Regex ExceptionTypeRegex();
}
