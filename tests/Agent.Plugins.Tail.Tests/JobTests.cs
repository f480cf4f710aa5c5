namespace Agent.Plugins.Tail.Tests;

/// <summary>
/// One test a job of the "tail" task, run as the agent runs it.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Agent_loads_the_plugin_and_its_task_writes_each_line_to_the_buffer()
    {
        var task = new PluginTaskBootstrap().PluginTask;
        Assert.Equal(("Tail", "tail"), (task.Name, task.Command));

        using var folder = new TempFolder();
        folder.Write("app.log", "first\n\nsecond\n");

        var run = new TailRun(folder.Variables());
        var records = await run.WaitFor(2);
        await run.Stop();

        Assert.Equal(["first\n", "second\n"], records.Select(r => (string)r["data"]!));
    }
}
