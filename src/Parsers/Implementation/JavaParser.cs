/*
 * Parser for Java and .NET stack traces built on BaseMultilineParser. A block starts at a line
 * where Exception, Error, Throwable or V8 errors stack trace comes just after some character and
 * just before a colon or line break. Indented "at" frames, "Caused by" and "Suppressed" headers,
 * omitted-frame counts and .NET end-of-trace markers keep the block going. No rule leads back to
 * the start state, so a block ends only at a line that no rule for the current state matches. That
 * line resets the parser, puts the collected text in ResultLog and makes ParseStep return false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Agent.Plugins.Tail.Parsers.Implementation;

[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public partial class JavaParser : BaseMultilineParser, IMultilineParser
{
    /// <summary>
    /// Example: "java.lang.IllegalStateException: boom" moves start to java_after_exception, "\tat
    /// a.B.c(B.java:1)" to java, "Caused by: java.io.IOException: x" back to java_after_exception,
    /// "\t... 3 more" to java, and a following line such as "INFO done" matches nothing and ends
    /// the block.
    /// </summary>
    private static readonly List<ParseRule> _stateRuleList =
    [
        new()
        {
            StateName = ParseRule.StartStateName,
            MatchRegex = JavaStartException(),
            NextState = "java_after_exception"
        },
        new()
        {
            StateName = "java_start_exception",
            MatchRegex = JavaStartException(),
            NextState = "java_after_exception"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = NestedExceptionMessage(),
            NextState = "java_start_exception"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = NewLines(),
            NextState = "java_after_exception"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = AtMessage(),
            NextState = "java"
        },
        new()
        {
            StateName = "java",
            MatchRegex = AtMessage(),
            NextState = "java"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = CSharpException(),
            NextState = "java"
        },
        new()
        {
            StateName = "java",
            MatchRegex = CSharpException(),
            NextState = "java"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = CSharpAsyncCodeException(),
            NextState = "java"
        },
        new()
        {
            StateName = "java",
            MatchRegex = CSharpAsyncCodeException(),
            NextState = "java"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = CausedByMessage(),
            NextState = "java_after_exception"
        },
        new()
        {
            StateName = "java",
            MatchRegex = CausedByMessage(),
            NextState = "java_after_exception"
        },
        new()
        {
            StateName = "java_after_exception",
            MatchRegex = FramesOmittedMessage(),
            NextState = "java"
        },
        new()
        {
            StateName = "java",
            MatchRegex = FramesOmittedMessage(),
            NextState = "java"
        }
    ];

    public JavaParser() : base(_stateRuleList)
    {
    }

    [GeneratedRegex(@"(.)(?:Exception|Error|Throwable|V8 errors stack trace)[:\r\n]")]
    private static partial Regex JavaStartException();

    /// <summary>
    /// After "nested exception is:" the state is java_start_exception, where only a new exception
    /// header continues the block.
    /// </summary>
    [GeneratedRegex(@"^[\t ]*nested exception is:[\t ]*")]
    private static partial Regex NestedExceptionMessage();

    /// <summary>
    /// In java_after_exception, blank lines keep the state unchanged; in the java state no rule
    /// matches them, so they end the block.
    /// </summary>
    [GeneratedRegex(@"^[\r\n]*$")]
    private static partial Regex NewLines();

    /// <summary>
    /// An indented frame line, with "eval " allowed before "at".
    /// </summary>
    [GeneratedRegex(@"^[\t ]+(?:eval )?at ")]
    private static partial Regex AtMessage();

    [GeneratedRegex(@"^[\t ]+--- End of inner exception stack trace ---$")]
    private static partial Regex CSharpException();

    [GeneratedRegex(@"^--- End of stack trace from previous (?x:)location where exception was thrown ---$")]
    private static partial Regex CSharpAsyncCodeException();

    [GeneratedRegex(@"^[\t ]*(?:Caused by|Suppressed):")]
    private static partial Regex CausedByMessage();

    [GeneratedRegex(@"^[\t ]*... \d+ (?:more|common frames omitted)")]
    private static partial Regex FramesOmittedMessage();
}
