// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
using System.Text;

namespace Monq.Plugins.Abstractions.Services;

/// <summary>
/// An input of the <see cref="DataBuffer"/>: writes each record as one line of UTF-8 text, under a lock on the writer.
/// </summary>
/// <param name="settings">The input's settings.</param>
/// <param name="output">Where the records go.</param>
public class BufferInput(BufferInputSettings settings, TextWriter output) : IDisposable
{
    /// <summary>
    /// The input's settings.
    /// </summary>
    public BufferInputSettings Settings { get; } = settings;

    /// <summary>
    /// Writes a record after <see cref="BufferInputSettings.HandleRecord"/>.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="cancellationToken">Cancels the write.</param>
    public async Task Write(byte[] record, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var line = Encoding.UTF8.GetString(await Settings.HandleRecord(record));

        lock (output)
        {
            output.WriteLine(line);
            output.Flush();
        }
    }

    /// <summary>
    /// Closes the input; the stand-in holds nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
