/*
 * Unit tests of the rules the jobs rest on. They cover StreamLineReader joining lines across small
 * reads, PlainTextReader refusing an oversized line, and JavaParser and GolangParser keeping a
 * whole trace until a plain line.
 */
using System.Text;
using Agent.Plugins.Tail.Exceptions;
using Agent.Plugins.Tail.Parsers;
using Agent.Plugins.Tail.Parsers.Implementation;
using Agent.Plugins.Tail.Readers.Implementation;

namespace Agent.Plugins.Tail.Tests;

/// <summary>
/// The rules that the jobs rest on: reading lines and joining stack traces.
/// </summary>
public class RuleTests
{
    [Fact]
    public async Task StreamLineReader_reads_lf_and_crlf_lines_across_its_blocks()
    {
        var stream = new MemoryStream("ab\ncde\r\nlonger than a block\nrest"u8.ToArray());
        // A 4-byte block is shorter than most lines, so lines must be assembled across several
        // reads; the 64-byte buffer holds the longest line.
        var reader = new StreamLineReader(4);
        var buffer = new byte[64];
        var lines = new List<string>();

        // Reading stops at count 0, and endOfLine is false for the final "rest", which has no
        // terminator.
        while (await reader.ReadLineAsync(stream, buffer, default) is var (count, endOfLine) && count > 0)
        {
            lines.Add(Encoding.UTF8.GetString(buffer, 0, count) + (endOfLine ? "" : "<no line end>"));
        }

        Assert.Equal(["ab\n", "cde\r\n", "longer than a block\n", "rest<no line end>"], lines);
    }

    [Fact]
    public async Task PlainTextReader_refuses_a_line_longer_than_its_buffer()
    {
        var stream = new MemoryStream("short\nmuch longer line\n"u8.ToArray());
        var reader = new PlainTextReader(8);

        // "short\n" is 6 bytes and fits in 8; "much longer line\n" is 17 bytes and throws.
        Assert.Equal(6, await reader.ReadAsync(stream, default));
        await Assert.ThrowsAsync<ReaderException>(() => reader.ReadAsync(stream, default));
    }

    [Theory]
    [InlineData("java", "java.lang.RuntimeException: outer\n\tat a.B.c(B.java:1)\nCaused by: java.io.IOException: inner\n\tat a.B.d(B.java:2)\n\t... 1 more\n")]
    [InlineData("go", "panic: boom\n\ngoroutine 1 [running]:\nmain.main()\n\t/src/main.go:5 +0x1d\n\ngoroutine 2 [chan receive]:\nmain.worker()\n\t/src/main.go:9 +0x2a\ncreated by main.main in goroutine 1\n\t/src/main.go:4 +0x3b\n")]
    public void Parser_keeps_every_line_of_a_trace_and_ends_it_at_a_plain_line(string name, string trace)
    {
        IMultilineParser parser = name == "java" ? new JavaParser() : new GolangParser();

        // Splitting on '\n' leaves an empty last piece, which [..^1] drops. Every other line, the
        // Go trace's blank ones included, must be accepted.
        Assert.All(trace.Split('\n')[..^1], line => Assert.True(parser.ParseStep(line + "\n"), line));
        // The plain line is refused and ends the trace, and ResultLog holds exactly the trace
        // without it.
        Assert.False(parser.ParseStep("plain line\n"));
        Assert.Equal(trace, parser.ResultLog);
    }
}
