using System.Collections.Generic;
using System.Text;
using Agent.Plugins.Tail.Exceptions;
using Agent.Plugins.Tail.Parsers;

namespace Agent.Plugins.Tail.Readers.Implementation
{
    /// <summary>
    /// Представляет сущность для чтения данных из потока на основе конечного автомата только из реализаций <see cref="IMultilineParser"/>.
    /// </summary>
    public class MultilineReader : IFileContentReader
    {
        private readonly IEnumerable<IMultilineParser> _multilineParsers;

        private readonly StreamLineReader _reader;

        private static readonly Encoding _encoding = Encoding.UTF8;

        private readonly int _bufferMaxSize;

        /// <summary>
        /// The stream is read in 10-byte blocks, and bytes read past a line are given back by
        /// seeking, so the stream must support Seek.
        /// </summary>
        private const int BlockSize = 10;

        public int BytesRead { get; private set; }

        public byte[] Data { get; private set; } = Array.Empty<byte>();

        /// <summary>
        /// Инициализирует экземпляр <see cref="MultilineReader"/>.
        /// </summary>
        /// <param name="multilineParsers">Коллекция парсеров, использующихся для объединения сообщений.</param>
        /// <param name="bufferSize">Мвксимальный размер одного сообщения.</param>
        public MultilineReader(IEnumerable<IMultilineParser> multilineParsers, int bufferSize)
        {
            _multilineParsers = multilineParsers;

            _reader = new StreamLineReader(BlockSize);

            _bufferMaxSize = bufferSize;
        }

        /// <inheritdoc />
        public async Task<int> ReadAsync(Stream stream, CancellationToken cancellationToken)
        {
            BytesRead = 0;

            Data = Array.Empty<byte>();

            // A new buffer is made per call. When no parser claims the line, Data is this whole
            // buffer, and only its first BytesRead bytes are the record.
            var tmpData = new byte[_bufferMaxSize];

            IMultilineParser? currentParser = null;

            (int count, bool endOfLine) readResult;

            while ((readResult = await _reader.ReadLineAsync(stream, tmpData, cancellationToken)).count > 0)
            {
                var bytesRead = readResult.count;

                // A full buffer without a line end means the line does not fit. A line of exactly
                // the buffer size that includes its end is accepted.
                if (bytesRead >= _bufferMaxSize && !readResult.endOfLine)
                {
                    throw new ReaderException("Too long line.");
                }

                // Lines are decoded as UTF-8 and records re-encoded, so BytesRead counts the
                // re-encoded bytes, not the bytes taken from the stream.
                var line = _encoding.GetString(tmpData, 0, bytesRead);

                if (currentParser == null)
                {
                    // FindParser both picks the parser and feeds it this first line.
                    currentParser = FindParser(line);

                    //сообщение можно, но оно попадает в буфер, а не в конечный автомат
                    if (currentParser == null)
                    {
                        Data = tmpData;
                        BytesRead = bytesRead;

                        break;
                    }

                    continue;
                }

                var isParsed = currentParser.ParseStep(line);

                //строка не относится к сообщению: возвращаем её в поток для следующего чтения
                if (!isParsed)
                {
                    // bytesRead is exactly what the line took from the stream, so the next call
                    // starts with the rejected line.
                    stream.Seek(-bytesRead, SeekOrigin.Current);
                }

                // On a rejected line ParseStep has already reset, so ResultLog holds the record up
                // to the previous line.
                if (!isParsed || currentParser.ResultLog != null)
                {
                    SetResultData(currentParser.ResultLog, _encoding);

                    currentParser = null;

                    break;
                }
            }

            // The stream ended inside a record, so what was collected is emitted. Later lines of
            // the same trace go through FindParser on the next call.
            if (currentParser != null)
            {
                currentParser.Reset();

                SetResultData(currentParser.ResultLog, _encoding);
            }

            return BytesRead;
        }

        /// <summary>
        /// Возвращает парсер, из списка имеющихся, способный обработать данное сообщение.
        /// </summary>
        /// <param name="line">Строка.</param>
        private IMultilineParser? FindParser(string line)
        {
            foreach (var parser in _multilineParsers)
            {
                // Reset comes first so that state left by an earlier record cannot affect the
                // match.
                parser.Reset();

                if (parser.ParseStep(line))
                {
                    return parser;
                }
            }

            return null;
        }

        /// <summary>
        /// Записывает в буфер результат работы текущего парсера.
        /// </summary>
        /// <param name="resultMessage">Собранное сообщение.</param>
        /// <param name="encoding">Кодировка.</param>
        private void SetResultData(string? resultMessage, Encoding encoding)
        {
            if (resultMessage == null)
            {
                return;
            }

            Data = encoding.GetBytes(resultMessage);

            BytesRead = Data.Length;
        }
    }
}
