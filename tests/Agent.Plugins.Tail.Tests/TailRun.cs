using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Services;

namespace Agent.Plugins.Tail.Tests;

/// <summary>
/// Runs the "tail" task as the agent wires it, with its records written to a <see cref="StringWriter"/>.
/// </summary>
internal sealed class TailRun
{
    private readonly StringWriter _output = new();
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Registers the plug-in beside the agent's services, resolves its strategy and starts the task.
    /// </summary>
    /// <param name="variables">The task variables.</param>
    public TailRun(IDictionary<string, object> variables)
    {
        var bootstrap = new PluginTaskBootstrap();
        var services = new ServiceCollection();
        bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());
        // The buffer writes into _output, standing in for the agent's own services, which the
        // plug-in does not register.
        services.AddSingleton(new DataBuffer(_output));
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton<IProxyServiceProvider>(provider => new ProxyServiceProvider(provider));

        var strategy = (IPluginTaskCallbackStrategy)services.BuildServiceProvider().GetRequiredService(bootstrap.PluginTask.StrategyType);
        // Task.Run lets the constructor return while the task keeps watching. The callback hands
        // the variables back unchanged.
        Task = Task.Run(() => strategy.Run(variables, [], Task.FromResult, _cancellation.Token));
    }

    /// <summary>
    /// The running task.
    /// </summary>
    public Task Task { get; }

    /// <summary>
    /// The records written so far.
    /// </summary>
    public List<JsonObject> Records()
    {
        // BufferInput writes under a lock on this same writer, so a half-written line is never
        // read.
        lock (_output)
        {
            // RemoveEmptyEntries drops the empty piece after the last line end.
            return _output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonNode.Parse(line)!.AsObject()).ToList();
        }
    }

    /// <summary>
    /// Polls until at least <paramref name="count"/> records are written or the deadline passes.
    /// </summary>
    /// <param name="count">The count of records awaited.</param>
    public async Task<List<JsonObject>> WaitFor(int count)
    {
        // Eventually gives up silently at its deadline. The caller then gets fewer records, and
        // its own assertion fails.
        await Eventually(() => Records().Count >= count);
        return Records();
    }

    /// <summary>
    /// Cancels the task and asserts that it ends.
    /// </summary>
    public async Task Stop()
    {
        await _cancellation.CancelAsync();
        await Eventually(() => Task.IsCompleted);
        Assert.True(Task.IsCompleted, "The task did not end when cancelled.");
    }

    /// <summary>
    /// Polls until <paramref name="condition"/> holds or ten seconds pass.
    /// </summary>
    /// <param name="condition">The condition awaited.</param>
    public static async Task Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);

        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }
    }
}
