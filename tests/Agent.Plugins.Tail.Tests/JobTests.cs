/*
 * Runs the whole "tail" task through TailRun against files in a TempFolder and checks what reaches
 * the buffer. Each test writes log files, builds variables with TempFolder.Variables (stream key,
 * an absolute *.log glob and the database path, plus overrides), starts a run, then polls for
 * records or stored read positions before stopping the run or awaiting its own end. Position reads
 * a file's stored offset from the task's database through its own TailContext. A poll that times
 * out does not fail by itself; the assertions after it do.
 */
using Agent.Plugins.Tail.Configuration;
using Monq.Plugins.Abstractions.Exceptions;

namespace Agent.Plugins.Tail.Tests;

/// <summary>
/// One test a job of the "tail" task, run as the agent runs it.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Agent_loads_the_plugin_and_its_task_writes_each_line_to_the_buffer()
    {
        // The bootstrap's task name and command are checked before any run starts.
        var task = new PluginTaskBootstrap().PluginTask;
        Assert.Equal(("Tail", "tail"), (task.Name, task.Command));

        using var folder = new TempFolder();
        // The empty middle line must produce no record: only "first\n" and "second\n" are
        // expected.
        folder.Write("app.log", "first\n\nsecond\n");

        var workingFolder = Environment.CurrentDirectory;
        // The working folder is process-wide, so it is put back as soon as both records are in,
        // before the run is stopped.
        Environment.CurrentDirectory = folder.Path; // a glob with no folder is matched in the working folder
        var run = new TailRun(folder.Variables(("paths", new[] { "*.log" })));
        // WaitFor polls for up to ten seconds and returns whatever has arrived by then.
        var records = await run.WaitFor(2);
        Environment.CurrentDirectory = workingFolder;
        await run.Stop();

        // Each record carries its line, line end included, under "data".
        Assert.Equal(["first\n", "second\n"], records.Select(r => (string)r["data"]!));
    }

    [Fact]
    public async Task Stack_traces_become_one_record_each_and_the_lines_after_them_their_own()
    {
        // Each element is one expected record, and the file is their concatenation. A trace must
        // therefore come out as one record, and the plain line after it must start a new one. The
        // Go panic even holds a blank line inside it.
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

        // All three parsers are enabled for the same file at once.
        var run = new TailRun(folder.Variables(("multilineParser", new[] { "python", "java", "go" })));
        var records = await run.WaitFor(expected.Length);
        await run.Stop();

        Assert.Equal(expected, records.Select(r => (string)r["data"]!));
    }

    [Fact]
    public async Task Records_are_shaped_by_format_file_path_key_and_custom_fields()
    {
        using var folder = new TempFolder();
        // The first line is a JSON object, the second plain text, and the third a JSON array.
        var path = folder.Write("app.log", "{\"host\":\"web\"}\nplain\n[1]\n");

        var run = new TailRun(folder.Variables(
            ("format", "json"),
            ("filePathKey", "file"),
            ("customFields", new Dictionary<string, object> { ["host"] = "custom", ["env"] = "test" })));
        var records = await run.WaitFor(3);
        await run.Stop();

        // An object line is sent as that object, keeping its own "host" over the custom one. Other
        // lines, the array included, go as text under "data". The path is added under "file", then
        // the custom fields, in this key order.
        Assert.Equal(
            [
                $$"""{"host":"web","file":"{{path}}","env":"test"}""",
                $$"""{"data":"plain\n","file":"{{path}}","host":"custom","env":"test"}""",
                $$"""{"data":"[1]\n","file":"{{path}}","host":"custom","env":"test"}"""
            ],
            records.Select(r => r.ToJsonString()));
    }

    [Fact]
    public async Task Read_positions_are_kept_so_that_a_new_run_sends_only_what_was_appended()
    {
        using var folder = new TempFolder();
        var path = folder.Write("app.log", "old\n");
        // Position gives null when the database has no row for the file.
        Assert.Null(Position(folder.Database, path)); // creates the database before the task runs

        // With readFromHead false, the run starts at the end of "old\n", so 4 is stored but
        // nothing is sent.
        var fromTail = new TailRun(folder.Variables(("readFromHead", false)));
        await TailRun.Eventually(() => Position(folder.Database, path) == 4);
        await fromTail.Stop();
        File.AppendAllText(path, "new\n");

        // With default settings, this run resumes at the stored 4 and sends only "new\n", reaching
        // 8.
        var next = new TailRun(folder.Variables());
        await TailRun.Eventually(() => Position(folder.Database, path) == 8);
        // Deleting the file ends this run by itself, and its row is removed, as the null below
        // shows.
        File.Delete(path);
        await Ended(next);

        Assert.Empty(fromTail.Records());
        Assert.Equal(["new\n"], next.Records().Select(r => (string)r["data"]!));
        Assert.Null(Position(folder.Database, path));

        var lostFolder = Directory.CreateTempSubdirectory("tail-").FullName;
        var lostDatabase = Path.Combine(lostFolder, "tail.db");
        // The file is rewritten with "again\n" (6 bytes) inside this call, and a second database
        // is created in a separate folder.
        Assert.Null(Position(lostDatabase, folder.Write("app.log", "again\n")));
        var last = new TailRun(folder.Variables(("database", lostDatabase)));
        await TailRun.Eventually(() => Position(lostDatabase, path) == 6);
        Directory.Delete(lostFolder, recursive: true);
        File.Delete(path);
        await Ended(last); // the row cannot be removed, and the watch ends all the same
    }

    [Fact]
    public async Task Appended_lines_and_files_found_by_refresh_are_followed()
    {
        using var folder = new TempFolder();
        var path = folder.Write("a.log", "one\n");

        // A short refresh lets the run find b.log while it is running.
        var run = new TailRun(folder.Variables(("refresh", 50)));
        await run.WaitFor(1);
        // b.log is made by a move, so it matches *.log only once its text is complete.
        File.Move(folder.Write("b.tmp", "two\n"), Path.Combine(folder.Path, "b.log"));
        await run.WaitFor(2);
        await TailRun.Eventually(() => Position(folder.Database, path) == 4); // saved before a.log's watch starts
        // "three\n" must be read by a.log's watch from the stored 4.
        File.AppendAllText(path, "three\n");
        var records = await run.WaitFor(3);
        await run.Stop();

        Assert.Equal(["one\n", "two\n", "three\n"], records.Select(r => (string)r["data"]!));
    }

    [Fact]
    public async Task Bad_settings_are_refused()
    {
        using var folder = new TempFolder();
        folder.Write("app.log", "line\n");
        var noStreamKey = folder.Variables();
        // Variables always sets streamKey, so it is removed here.
        noStreamKey.Remove("streamKey");

        await Assert.ThrowsAsync<PluginNotConfiguredException>(() => Ended(new TailRun(noStreamKey)));
        // The refusal message names the bad variable in quotes.
        var badEncoding = await Assert.ThrowsAsync<PluginNotConfiguredException>(() => Ended(new TailRun(folder.Variables(("encoding", "no-such")))));
        Assert.Contains("'encoding'", badEncoding.Message);
        // An unknown parser name is refused with InvalidOperationException rather than
        // PluginNotConfiguredException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Ended(new TailRun(folder.Variables(("multilineParser", new[] { "cobol" })))));
    }

    [Theory]
    [InlineData("missing/*.log")]
    [InlineData("*.log")]
    public async Task A_task_ends_by_itself_with_no_record_when_no_file_or_line_can_be_read(string pattern)
    {
        using var folder = new TempFolder();
        folder.Write("app.log", "a line longer than the buffer\n");

        // One case has a glob in a folder that does not exist. In the other, the only line is 30
        // bytes against a buffer of 8.
        var run = new TailRun(folder.Variables(("paths", new[] { Path.Combine(folder.Path, pattern) }), ("bufferSize", 8), ("multilineParser", new[] { "java" })));
        await Ended(run);

        Assert.Empty(run.Records());
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after ten seconds, and any exception of the task itself
    /// propagates.
    /// </summary>
    private static Task Ended(TailRun run) => run.Task.WaitAsync(TimeSpan.FromSeconds(10));

    private static long? Position(string database, string file)
    {
        using var context = new TailContext(database);
        // Find looks the row up by the file path and gives null when there is none.
        return context.FileReadOffsets.Find(file)?.Position;
    }
}
