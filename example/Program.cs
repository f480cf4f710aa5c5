// Does the agent's part: loads the plug-in and runs its "tail" task with the variables of the JSON file named by the first argument.
using System.Text.Json;
using Agent.Plugins.Tail;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Services;

// Console logging sends every level to standard error, so standard output is left to the
// DataBuffer writing on Console.Out.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace))
    .AddSingleton(new DataBuffer(Console.Out))
    .AddSingleton<IProxyServiceProvider>(provider => new ProxyServiceProvider(provider));

var bootstrap = new PluginTaskBootstrap();
// The plug-in's registrations must be added before BuildServiceProvider below, because the built
// provider does not see services added later.
bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());

await using var serviceProvider = services.BuildServiceProvider();
var strategy = (IPluginTaskCallbackStrategy)serviceProvider.GetRequiredService(bootstrap.PluginTask.StrategyType);

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Keeps Ctrl+C from killing the process, so the token stops the task and the run still exits
    // with 0.
    e.Cancel = true;
    cancellation.Cancel();
};

try
{
    // A missing argument or unreadable file throws here and is reported with exit code 1.
    var variables = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0]))!;
    await strategy.Run(variables, [], Task.FromResult, cancellation.Token);
}
catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
{
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    return 1;
}

return 0;
