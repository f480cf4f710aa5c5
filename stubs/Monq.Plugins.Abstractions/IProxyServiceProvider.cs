// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions;

/// <summary>
/// The agent's services as a plug-in sees them.
/// </summary>
public interface IProxyServiceProvider : IServiceProvider
{
}
