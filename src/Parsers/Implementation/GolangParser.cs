/*
 * Go panic parser built on BaseMultilineParser. Its rules match a panic or HTTP handler panic line
 * and then each goroutine dump that follows it. The rules for one state are tried in list order,
 * and the first one that matches advances the state. A line matching none ends the block, and
 * ParseStep returns false with the collected text in ResultLog.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Agent.Plugins.Tail.Parsers.Implementation;

[SuppressMessage("ReSharper", "RedundantNameQualifier")]
public partial class GolangParser : BaseMultilineParser, IMultilineParser
{
    /// <summary>
    /// Example: "panic: boom" moves to go_after_panic, an empty line to go_goroutine, "goroutine 1
    /// [running]:" to go_frame_1, "main.main()" to go_frame_2, an indented file line back to
    /// go_frame_1, and an empty line to go_goroutine, where only another goroutine header keeps the
    /// block going.
    /// </summary>
    private static readonly List<ParseRule> _stateRuleList =
    [
        new()
        {
            StateName = ParseRule.StartStateName,
            MatchRegex = PanicPattern(),
            NextState = "go_after_panic"
        },
        new()
        {
            StateName = ParseRule.StartStateName,
            MatchRegex = HttpPanicPattern(),
            NextState = "go_goroutine"
        },
        new()
        {
            StateName = "go_after_signal",
            MatchRegex = NewLinePattern(),
            NextState = "go_goroutine"
        },
        new()
        {
            StateName = "go_after_panic",
            MatchRegex = SignalPattern(),
            NextState = "go_after_signal"
        },
        new()
        {
            StateName = "go_after_panic",
            MatchRegex = NewLinePattern(),
            NextState = "go_goroutine"
        },
        new()
        {
            StateName = "go_goroutine",
            MatchRegex = GoroutinePattern(),
            NextState = "go_frame_1"
        },
        new()
        {
            StateName = "go_frame_1",
            MatchRegex = CreatedByPattern(),
            NextState = "go_frame_2"
        },
        new()
        {
            StateName = "go_frame_1",
            MatchRegex = NewLinePattern(),
            NextState = "go_goroutine"
        },
        new()
        {
            StateName = "go_frame_2",
            MatchRegex = StartsWithWhitespacePattern(),
            NextState = "go_frame_1"
        }
    ];

    public GolangParser() : base(_stateRuleList)
    {
    }

    [GeneratedRegex(@"\bpanic: ", RegexOptions.Multiline)]
    private static partial Regex PanicPattern();

    [GeneratedRegex(@"http: panic serving", RegexOptions.Multiline)]
    private static partial Regex HttpPanicPattern();

    /// <summary>
    /// Matches only an empty line, which separates the panic header from the goroutine dumps and
    /// one dump from the next.
    /// </summary>
    [GeneratedRegex(@"^$")]
    private static partial Regex NewLinePattern();

    /// <summary>
    /// An optional "[signal " line after the panic line; the rules then require an empty line.
    /// </summary>
    [GeneratedRegex(@"^\[signal ", RegexOptions.Multiline)]
    private static partial Regex SignalPattern();

    [GeneratedRegex(@"^goroutine \d+ \[[^\]]+\]:", RegexOptions.Multiline)]
    private static partial Regex GoroutinePattern();

    /// <summary>
    /// Matches a call line such as "main.main()" or a "created by" line; the rules then expect an
    /// indented line.
    /// </summary>
    [GeneratedRegex(@"^(?:[^\s.:]+\.)*[^\s.():]+\(|^created by ", RegexOptions.Multiline)]
    private static partial Regex CreatedByPattern();

    [GeneratedRegex(@"^\s", RegexOptions.Multiline)]
    private static partial Regex StartsWithWhitespacePattern();
}
