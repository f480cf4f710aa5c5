using System.Text;

// ReSharper disable NullableWarningSuppressionIsUsed
// ReSharper disable NotNullMemberIsNotInitialized

namespace Agent.Plugins.Tail.Parsers.Implementation;

/// <summary>
/// Base multiline parser implementation.
/// </summary>
/// <remarks>
/// Create new instance of <see cref="BaseMultilineParser"/>
/// </remarks>
/// <param name="parseRules">Parse rules.</param>
public class BaseMultilineParser(IEnumerable<ParseRule> parseRules)
{
    /// <summary>
    /// Rules keep their list order within a state, so the first matching rule of the current state
    /// wins.
    /// </summary>
    private readonly Dictionary<string, List<ParseRule>> _stateRuleMap = parseRules.GroupBy(x => x.StateName, x => x).ToDictionary(g => g.Key, g => g.ToList());
    private string _state = ParseRule.StartStateName;
    private readonly StringBuilder _resultLogStringBuilder = new StringBuilder();

    /// <summary>
    /// Result log.
    /// </summary>
    public string? ResultLog { get; private set; }

    /// <summary>
    /// Do parse step.
    /// </summary>
    /// <param name="itemLine">Log item line.</param>
    /// <returns>Multiline log item parse status.</returns>
    public bool ParseStep(string itemLine)
    {
        // A state with no outgoing rules ends the record. Reset publishes what was collected and
        // the line is not taken.
        if (!_stateRuleMap.TryGetValue(_state, out var parseRules))
        {
            Reset();
            return false;
        }

        // ResultLog is non-null only right after the step that completed a record.
        ResultLog = null;

        foreach (var parseRule in parseRules)
        {
            if (parseRule.MatchRegex.IsMatch(itemLine))
            {
                _resultLogStringBuilder.Append(itemLine);

                // Returning to the start state completes the record including this line. Reset
                // publishes it before _state is set.
                if (ParseRule.StartStateName == parseRule.NextState)
                {
                    Reset();
                }

                _state = parseRule.NextState;

                return true;
            }
        }

        // No rule matched, so the line is not appended and the caller has to hand it on again.
        Reset();

        return false;
    }

    /// <summary>
    /// Reset parser state.
    /// </summary>
    public void Reset()
    {
        // An empty builder gives null rather than an empty string.
        ResultLog = _resultLogStringBuilder.Length > 0 ? _resultLogStringBuilder.ToString() : null;
        _resultLogStringBuilder.Clear();
        _state = ParseRule.StartStateName;
    }
}
