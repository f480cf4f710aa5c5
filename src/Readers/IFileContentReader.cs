namespace Agent.Plugins.Tail.Readers;

/// <summary>
/// Reads the records of a file from its stream, one at a time.
/// </summary>
public interface IFileContentReader
{
    /// <summary>
    /// The bytes of the last record read.
    /// </summary>
    byte[] Data { get; }

    /// <summary>
    /// The count of the bytes of the last record read.
    /// </summary>
    int BytesRead { get; }

    /// <summary>
    /// Reads the next record from the stream.
    /// </summary>
    /// <param name="stream">The file's stream.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The count of the bytes read, 0 at the end of the stream.</returns>
    Task<int> ReadAsync(Stream stream, CancellationToken cancellationToken);
}
