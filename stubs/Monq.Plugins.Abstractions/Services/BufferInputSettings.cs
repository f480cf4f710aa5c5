// Stand-in for the host agent's contract package Monq.Plugins.Abstractions (not fetched): only what the plug-in and the start call.
namespace Monq.Plugins.Abstractions.Services;

/// <summary>
/// The settings of a <see cref="BufferInput"/>.
/// </summary>
public class BufferInputSettings
{
    /// <summary>
    /// Creates the settings; the input's name and buffer type are the agent's and not kept by this stand-in.
    /// </summary>
    /// <param name="name">The input's name.</param>
    /// <param name="streamKey">The stream the records go to.</param>
    /// <param name="bufferType">The buffer's type.</param>
    /// <param name="format">The records' format.</param>
    public BufferInputSettings(string name, string streamKey, string bufferType, string format)
    {
        StreamKey = streamKey;
        Format = format;
    }

    /// <summary>
    /// The records' format.
    /// </summary>
    public string Format { get; set; }

    /// <summary>
    /// The bytes between records.
    /// </summary>
    public byte[] Separator { get; set; } = [];

    /// <summary>
    /// The stream the records go to.
    /// </summary>
    public string StreamKey { get; set; }

    /// <summary>
    /// The size of a chunk of records.
    /// </summary>
    public int ChunkSize { get; set; }

    /// <summary>
    /// Turns a record into what is written.
    /// </summary>
    public Func<byte[], Task<byte[]>> HandleRecord { get; set; } = Task.FromResult;
}
