namespace Agent.Plugins.Tail.Tests;

/// <summary>
/// A temp folder with log files and the task's database, deleted at the end.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder's path.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("tail-").FullName;

    /// <summary>
    /// The task's database.
    /// </summary>
    public string Database => System.IO.Path.Combine(Path, "tail.db");

    /// <summary>
    /// Writes a file of the folder and returns its path.
    /// </summary>
    /// <param name="name">The file's name.</param>
    /// <param name="text">The file's text.</param>
    public string Write(string name, string text)
    {
        // If name is an absolute path, Combine returns it unchanged, so the file lands outside the
        // folder.
        var path = System.IO.Path.Combine(Path, name);
        // An existing file of the same name is overwritten.
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The task variables for the folder's *.log files and database, with <paramref name="more"/> added.
    /// </summary>
    /// <param name="more">Further variables.</param>
    public Dictionary<string, object> Variables(params (string Key, object Value)[] more)
    {
        var variables = new Dictionary<string, object>
        {
            ["streamKey"] = "logs",
            ["paths"] = new[] { System.IO.Path.Combine(Path, "*.log") },
            ["database"] = Database
        };

        foreach (var (key, value) in more)
        {
            // The indexer, unlike Add, lets a key in more replace a default such as database
            // instead of throwing; if more repeats a key, the last value wins.
            variables[key] = value;
        }

        return variables;
    }

    /// <inheritdoc />
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
