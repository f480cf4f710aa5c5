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

    [Fact]
    public async Task Stack_traces_become_one_record_each_and_the_lines_after_them_their_own()
    {
        string[] expected =
        [
            "Traceback (most recent call last):\n  File \"a.py\", line 1, in <module>\n    main()\nValueError: bad\n",
            "after python\n",
            "java.lang.IllegalStateException: boom\n\tat a.b.C.d(C.java:1)\n",
            "after java\n",
            "panic: boom\n\ngoroutine 1 [running]:\nmain.main()\n\t/tmp/main.go:5 +0x1d\n",
            "exit status 2\n"
        ];
        using var folder = new TempFolder();
        folder.Write("app.log", string.Concat(expected));

        var run = new TailRun(folder.Variables(("multilineParser", new[] { "python", "java", "go" })));
        var records = await run.WaitFor(expected.Length);
        await run.Stop();

        Assert.Equal(expected, records.Select(r => (string)r["data"]!));
    }
}
