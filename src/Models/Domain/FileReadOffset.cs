/*
 * Stored read position of one file, keyed by its file name.
 */
namespace Agent.Plugins.Tail.Models.Domain;

public class FileReadOffset
{
    public required string Filename { get; set; }

    public long Position { get; set; }

    public DateTime CreatedAt { get; set; }
}
