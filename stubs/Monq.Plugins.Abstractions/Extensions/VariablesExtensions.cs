// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
using System.Text.Json;

namespace Monq.Plugins.Abstractions.Extensions;

/// <summary>
/// Reads task variables.
/// </summary>
public static class VariablesExtensions
{
    private static readonly JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the task variables into <typeparamref name="T"/>, names matched case-insensitively.
    /// </summary>
    /// <param name="variables">The task variables.</param>
    public static T ToConfig<T>(this IDictionary<string, object> variables) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(variables), _options)!;
}
