// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions.Services;

/// <summary>
/// The agent's data buffer: here every record goes as one line to a <see cref="TextWriter"/>.
/// </summary>
/// <param name="output">Where the records go.</param>
public class DataBuffer(TextWriter output)
{
    /// <summary>
    /// Opens an input of the buffer.
    /// </summary>
    /// <param name="settings">The input's settings.</param>
    public BufferInput InitInput(BufferInputSettings settings) => new(settings, output);
}
