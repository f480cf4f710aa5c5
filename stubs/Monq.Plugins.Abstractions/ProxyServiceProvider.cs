// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions;

/// <summary>
/// Hands a plug-in the services of the agent's own <see cref="IServiceProvider"/>.
/// </summary>
/// <param name="serviceProvider">The agent's service provider.</param>
public class ProxyServiceProvider(IServiceProvider serviceProvider) : IProxyServiceProvider
{
    /// <inheritdoc />
    public object? GetService(Type serviceType) => serviceProvider.GetService(serviceType);
}
