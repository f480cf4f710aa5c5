using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Agent.Plugins.Tail.Configuration;

[ExcludeFromCodeCoverage]
public static class Constants
{
    /// <summary>
    /// Default sqlite folder name.
    /// </summary>
    public const string DefaultDbDir = "DB";

    /// <summary>
    /// Default sqlite file name.
    /// </summary>
    public const string DefaultDbFileName = "Tail.db";

    /// <summary>
    /// Json serializer options.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Buffer format names, all lower case.
    /// </summary>
    public static class BufferFormats
    {
        public const string Json = "json";
        public const string None = "none";
    }

    /// <summary>
    /// Registered multiline parsers.
    /// </summary>
    public static class BuiltInMultilineParsers
    {
        public const string Python = "python";
        public const string Java = "java";
        /// <summary>
        /// The Go parser is registered under the short name "go", not "golang".
        /// </summary>
        public const string Golang = "go";
    }

    public static class Encodings
    {
        /// <summary>
        /// Standard encoding label, written in upper case with the hyphen.
        /// </summary>
        public const string Utf8 = "UTF-8";
    }
}
