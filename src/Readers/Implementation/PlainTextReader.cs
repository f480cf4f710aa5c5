/*
 * Reads one line per call into a new buffer of the configured maximum size, using a
 * StreamLineReader that reads 10-byte blocks. Data holds the bytes, BytesRead tells how many are
 * valid, and a line that fills the whole buffer without reaching its end raises ReaderException.
 */
using Agent.Plugins.Tail.Exceptions;

namespace Agent.Plugins.Tail.Readers.Implementation
{
    /// <summary>
    /// Представляет сущность для построчного чтения данных из потока.
    /// </summary>
    public class PlainTextReader : IFileContentReader
    {
        private readonly int _bufferMaxSize;

        private readonly StreamLineReader _reader;

        private const int BlockSize = 10;

        public byte[] Data { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Инициализирует экземпляр <see cref="PlainTextReader"/>.
        /// </summary>
        /// <param name="bufferSize">Мвксимальный размер одного сообщения.</param>
        public PlainTextReader(int bufferSize)
        {
            _bufferMaxSize = bufferSize;

            _reader = new StreamLineReader(BlockSize);
        }

        public int BytesRead { get; private set; }

        /// <inheritdoc />
        public async Task<int> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            BytesRead = 0;

            // A new array on each call, so the Data returned by the previous call is not
            // overwritten.
            Data = new byte[_bufferMaxSize];

            var (count, endOfLine) = await _reader.ReadLineAsync(stream, Data, cancellationToken);

            // Only a read that reached the maximum without ending its line is rejected; a line of
            // exactly the maximum size that ends is accepted.
            if (count >= _bufferMaxSize && !endOfLine)
            {
                throw new ReaderException("Too long line.");
            }

            BytesRead = count;

            return BytesRead;
        }
    }
}
