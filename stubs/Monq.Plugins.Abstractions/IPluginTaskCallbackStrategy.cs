// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions;

/// <summary>
/// The strategy that runs a plug-in's task.
/// </summary>
public interface IPluginTaskCallbackStrategy
{
    /// <summary>
    /// Runs the task.
    /// </summary>
    /// <param name="variables">The task variables.</param>
    /// <param name="securedVariables">The names of the secured variables.</param>
    /// <param name="callback">Hands a result back to the agent.</param>
    /// <param name="cancellationToken">Ends the task.</param>
    Task Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback, CancellationToken cancellationToken);
}
