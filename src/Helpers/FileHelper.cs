/*
 * Expands glob patterns into the full paths of files that exist. Each pattern is split at the last
 * directory separator before its first wildcard: the part before it is the root directory and the
 * rest is matched with FileSystemGlobbing. A pattern with no wildcard yields that one file if it
 * exists. The overload with an out message turns any exception into an empty list plus the
 * message.
 */
using Microsoft.Extensions.FileSystemGlobbing;

namespace Agent.Plugins.Tail.Helpers;

internal static class FileHelper
{
    public static List<string> GetFiles(IEnumerable<string> globPatterns)
    {
        // Duplicate paths from overlapping patterns are dropped, and the list follows the order of
        // the patterns.
        return globPatterns.SelectMany(GetFiles).Distinct().ToList();
    }

    /// <summary>
    /// Copy from:
    /// <a href="https://github.com/fluent/fluent-bit/blob/7d87fc0082f3b9a8213d635cc57ceab56fd9d792/src/flb_input.c#L1686">
    /// flb_input.c:flb_input_set_property()
    /// </a> and
    /// <a href="https://github.com/fluent/fluent-bit/blob/2a8db3c5764a7b65f929231aec5d488f95f5731e/src/flb_input.c#L415">
    /// flb_input.c:flb_input_channel_init()
    /// </a>
    /// </summary>
    public static List<string> GetFiles(string globPattern)
    {
        if (string.IsNullOrWhiteSpace(globPattern))
        {
            return new List<string>();
        }

        // search for a wildcard
        string dynamicFolder;
        string fileFilter;
        int wildCardIndex = globPattern.IndexOfAny(new char[] { '*', '?' });
        if (wildCardIndex >= 0)
        {
            // a wildcard exists in the path
            int sep = globPattern.LastIndexOf(Path.DirectorySeparatorChar, wildCardIndex);
            // With no separator before the wildcard, as in "*.log", the current directory becomes
            // the root and the whole pattern is the filter.
            dynamicFolder = sep >= 0 ? globPattern.Substring(0, sep) : Directory.GetCurrentDirectory();
            fileFilter = globPattern[(sep + 1)..];
        }
        else
        {
            // no wildcard; file or directory specified
            return File.Exists(globPattern) ? new List<string> { Path.GetFullPath(globPattern) } : new List<string>();
        }

        if (!Directory.Exists(dynamicFolder))
        {
            return new List<string>();
        }

        var matcher = new Matcher();
        matcher.AddIncludePatterns(new[] { fileFilter });

        return matcher.GetResultsInFullPath(dynamicFolder).ToList();
    }

    public static List<string> GetFiles(string globPattern, out string? errorMessage)
    {
        try
        {
            errorMessage = null;
            return GetFiles(globPattern);
        }
        catch (Exception e)
        {
            errorMessage = e.Message;
            return new List<string>();
        }
    }
}
