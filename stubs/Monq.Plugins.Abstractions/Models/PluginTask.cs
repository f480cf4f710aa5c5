// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions.Models;

/// <summary>
/// A task that a plug-in offers: the agent runs the strategy of <see cref="StrategyType"/> for <see cref="Command"/>.
/// </summary>
/// <param name="Name">The task's name.</param>
/// <param name="Command">The command that starts the task.</param>
/// <param name="StrategyType">The type of the task's strategy.</param>
public record PluginTask(string Name, string Command, Type StrategyType);
