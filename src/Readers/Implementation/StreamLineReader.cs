/*
 * Reads one line of raw bytes from a seekable stream into the caller's buffer. The line ends at
 * the first "\n" or "\r\n", and the separator bytes are kept. Data comes in blocks of fixed size,
 * and any bytes read past the line end are handed back by seeking the stream backwards, so the
 * next call starts just after the separator. The count is the number of bytes written; endOfLine
 * is false if the buffer fills up or the stream ends before a separator.
 */
using System.Text;

namespace Agent.Plugins.Tail.Readers.Implementation;

public class StreamLineReader
{
    private static readonly IEnumerable<byte[]> _separators = [Encoding.UTF8.GetBytes(NewLineWindows), Encoding.UTF8.GetBytes(NewLinePosix)];
    /// <summary>
    /// Holds the longest separators, here only "\r\n", which are searched inside each new block.
    /// </summary>
    private static readonly IEnumerable<byte[]> _majorSeparators = _separators.Where(s => s.Length >= _separators.Max(e => e.Length)).ToArray();
    /// <summary>
    /// Holds the shorter separators, here "\n", which are searched across the whole buffer after
    /// each block, so an earlier lone "\n" ends the line first.
    /// </summary>
    private static readonly IEnumerable<byte[]> _secondarySeparators = _separators.Where(s => s.Length < _separators.Max(e => e.Length)).OrderBy(s => s.Length).ToArray();
    private readonly int _blockSize;
    private const string NewLineWindows = "\r\n";
    private const string NewLinePosix = "\n";

    public StreamLineReader(int blockSize)
    {
        _blockSize = blockSize;
    }

    public async Task<(int count, bool endOfLine)> ReadLineAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int readBytes = 0;
        (int count, bool endOfLine) result = (0, false);
        byte[] block = new byte[_blockSize];

        int freeSize;
        // The loop stops when the buffer is full or ReadAsync returns no bytes; either way the
        // partial line is returned with endOfLine false.
        while ((freeSize = buffer.Length - result.count) > 0
               && (readBytes = await stream.ReadAsync(block, cancellationToken)) > 0)
        {
            foreach (byte[] separator in _majorSeparators)
            {
                int sep1Pos = IndexOf(block, separator, end: readBytes);
                int sep1 = sep1Pos >= 0 ? sep1Pos + separator.Length : readBytes;
                sep1 = Math.Min(sep1, freeSize);

                int bytesRead = AddData(buffer, result.count, block, blockStart: 0, blockEnd: sep1);
                if (bytesRead <= 0) break;

                int srcStrLen = result.count;
                result.count += bytesRead;

                if (readBytes != bytesRead)
                {
                    // Moves the stream back over the block bytes that were not copied.
                    stream.Seek(bytesRead - readBytes, SeekOrigin.Current);
                }

                if (srcStrLen > 0)
                {
                    // Finds a "\r\n" split across two blocks by searching a few bytes either side
                    // of where the earlier data ended.
                    int sep = IndexOf(buffer, separator, start: Math.Max(srcStrLen - separator.Length, 0), end: srcStrLen + separator.Length);
                    if (sep >= 0)
                    {
                        int seek = sep + separator.Length - result.count;
                        stream.Seek(seek, SeekOrigin.Current);

                        return (sep + separator.Length, true);
                    }
                }

                if (sep1Pos >= 0)
                {
                    result.endOfLine = true;
                    break;
                }
            }

            foreach (byte[] separator in _secondarySeparators)
            {
                // Example: 8-byte blocks over "ab\ncd\r\nef". The block "ab\ncd\r\ne" holds "\r\n"
                // at 5, so 7 bytes are copied and the stream moves back 1. Here "\n" is found at
                // 2, the stream moves back 4 more, and (3, true) is returned with "cd" read next.
                int sep = IndexOf(buffer, separator, end: result.count);
                if (sep >= 0)
                {
                    int seek = sep + separator.Length - result.count;
                    stream.Seek(seek, SeekOrigin.Current);

                    return (sep + separator.Length, true);
                }
            }

            // Need more bytes
        }

        return result;
    }

    private static int AddData(byte[] dstData, int dstDataOffset, byte[] blockData, int blockStart, int blockEnd)
    {
        int dataLen = blockEnd - blockStart;
        int freeBufSize = dstData.Length - dstDataOffset;
        int bytesRead = Math.Min(dataLen, freeBufSize);
        System.Buffer.BlockCopy(blockData, blockStart, dstData, dstDataOffset, bytesRead);

        return bytesRead;
    }

    private static int IndexOf(Span<byte> array, Span<byte> subArray, int start = 0, int end = int.MaxValue)
    {
        int maxIndex = Math.Min(end, array.Length);

        // Use a simple brute-force approach to find the subArray in array
        for (int i = start; i <= maxIndex - subArray.Length; i++)
        {
            if (array.Slice(i, subArray.Length).SequenceEqual(subArray))
            {
                return i;
            }
        }

        return -1; // Not found
    }
}
