namespace Agent.Plugins.Tail.Parsers;

/// <summary>
/// Multiline log parser.
/// </summary>
public interface IMultilineParser
{
    /// <summary>
    /// Parse log item line.
    /// </summary>
    /// <param name="itemLine">Log item line.</param>
    /// <returns>Parse status.</returns>
    bool ParseStep(string itemLine);

    /// <summary>
    /// Result log.
    /// </summary>
    string? ResultLog { get; }

    /// <summary>
    /// Reset parser state.
    /// </summary>
    void Reset();
}
