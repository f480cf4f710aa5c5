// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions;

/// <summary>
/// The entry point of a plug-in that the agent loads.
/// </summary>
public interface IPluginTaskBootstrap
{
    /// <summary>
    /// Registers the plug-in's services in the agent's service collection.
    /// </summary>
    /// <param name="services">The agent's services.</param>
    /// <param name="configuration">The agent's configuration.</param>
    void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);

    /// <summary>
    /// The task that the plug-in offers.
    /// </summary>
    PluginTask PluginTask { get; }
}
