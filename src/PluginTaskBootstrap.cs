/*
 * Plugin entry point that registers PluginTaskStrategy with the service container and describes
 * the task by a name, a command and that strategy type.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Plugins.Tail;

/// <summary>
/// Класс, который регистрируется в основном приложении через конфигурацию.
/// </summary>
public class PluginTaskBootstrap : Monq.Plugins.Abstractions.IPluginTaskBootstrap
{
    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        // Transient lifetime means no PluginTaskStrategy instance is shared between resolutions.
        services.AddTransient<PluginTaskStrategy>();
    }

    /// <summary>
    /// Name and Command go, with the strategy type, into a new PluginTask object built on every
    /// read of PluginTask.
    /// </summary>
    private const string Name = "Tail";

    private const string Command = "tail";

    ///<inheritdoc cref="Monq.Plugins.Abstractions.IPluginTaskBootstrap.PluginTask"/>
    public Monq.Plugins.Abstractions.Models.PluginTask PluginTask =>
        new(Name, Command, typeof(PluginTaskStrategy));
}
