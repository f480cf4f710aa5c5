// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions.Exceptions;

/// <summary>
/// A task's variables do not configure the plug-in.
/// </summary>
/// <param name="message">What is wrong.</param>
public class PluginNotConfiguredException(string message) : Exception(message);
