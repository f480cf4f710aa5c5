/*
 * Holds fixed string values for the tail plugin: a default database directory and file name, and
 * the names of buffer formats and built-in multiline parsers.
 */
using System.Diagnostics.CodeAnalysis;

namespace Agent.Plugins.Tail.Configuration;

/// <summary>
/// Application-wide constants (excluded from code coverage).
/// </summary>
[ExcludeFromCodeCoverage]
public static class AppConstants
{
    public const string DefaultDbDir = "DB";
    public const string DefaultDbFileName = "Tail.db";
    
    public static class BufferFormats
    {
        public const string Json = "json";
        public const string None = "none";
    }

    /// <summary>
    /// The Golang constant holds the short name "go", not "golang".
    /// </summary>
    public static class BuiltInMultilineParsers
    {
        public const string Python = "python";
        public const string Java = "java";
        public const string Golang = "go";
    }
}
