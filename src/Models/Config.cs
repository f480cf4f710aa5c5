/*
 * Holds the tail plugin settings, with defaults from property initializers: 32 KiB chunks, a
 * memory buffer, no buffer format, reading from the head of a file and UTF-8 text.
 */
using Agent.Plugins.Tail.Configuration;

namespace Agent.Plugins.Tail.Models;

internal class Config
{
    public Config()
    {
    }

    /// <summary>
    /// 32 * 1024 = 32768 bytes.
    /// </summary>
    public int ChunkSize { get; set; } = 32 * 1024;

    public string BufferType { get; set; } = "memory";

    /// <summary>
    /// Null means no buffer size was set.
    /// </summary>
    public int? BufferSize { get; set; }

    public string? BufferInputName { get; set; }

    public string StreamKey { get; set; } = string.Empty;

    public string Format { get; set; } = Constants.BufferFormats.None;

    public string[] MultilineParser { get; set; } = Array.Empty<string>();

    public string[] Paths { get; set; } = Array.Empty<string>();

    public bool ReadFromHead { get; set; } = true;

    public long TaskId { get; set; }

    public string? Database { get; set; }

    public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();
    public int Refresh { get; set; }
    public string? FilePathKey { get; set; }
    
    public string Encoding { get; set; } = Constants.Encodings.Utf8;
}
