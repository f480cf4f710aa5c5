/*
 * Runs one tail task: it turns the plugin variables into a Config, checks the stream key and the
 * encoding, opens a buffer input whose record handler adds custom fields to JSON records, and
 * starts a FileWatcher for each file found under the configured paths. Run rescans the kept paths
 * on each pass and adds watchers for file names not yet in _fileWatchersMap. It then waits on all
 * watch tasks, either with no limit (Refresh <= 0) or for Refresh milliseconds before the next
 * rescan. _watchedPaths and _fileWatchersMap are filled during Run, and the finally block disposes
 * every watcher once the loop ends.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Plugins.Tail.Configuration;
using Agent.Plugins.Tail.Helpers;
using Agent.Plugins.Tail.Models;
using Agent.Plugins.Tail.Parsers;
using Agent.Plugins.Tail.Parsers.Implementation;
using Agent.Plugins.Tail.Readers;
using Agent.Plugins.Tail.Readers.Implementation;
using Agent.Plugins.Tail.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Exceptions;
using Monq.Plugins.Abstractions.Extensions;
using Monq.Plugins.Abstractions.Models;
using Monq.Plugins.Abstractions.Services;

namespace Agent.Plugins.Tail;

/// <inheritdoc />
public class PluginTaskStrategy : IPluginTaskCallbackStrategy
{
    /// <summary>
    /// Kept so that each FileWatcher created in WatchFiles can build its own logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<PluginTaskStrategy> _logger;
    /// <summary>
    /// Shared buffer taken from the service provider; Run opens one input on it for the lifetime of
    /// the call.
    /// </summary>
    private readonly DataBuffer _dataBuffer;

    /// <summary>
    /// Holds only the paths that had at least one file when Run started; the loop rescans only
    /// these, so a path that was empty at start is never picked up later.
    /// </summary>
    private readonly List<string> _watchedPaths = new();
    /// <summary>
    /// Keyed by the file name that FileHelper.GetFiles returns. Entries are added and never
    /// removed, so a name whose watcher has ended is not watched again during this Run.
    /// </summary>
    private readonly Dictionary<string, (FileWatcher? watcher, Task? watchTask)> _fileWatchersMap = new();

    /// <summary>
    /// Инициализирует экземпляр <see cref="PluginTaskStrategy"/>.
    /// </summary>
    /// <param name="proxyServiceProvider">Провайдер сервисов.</param>
    public PluginTaskStrategy(IProxyServiceProvider proxyServiceProvider)
    {
        _loggerFactory = proxyServiceProvider.GetRequiredService<ILoggerFactory>();
        _logger = _loggerFactory.CreateLogger<PluginTaskStrategy>();

        _dataBuffer = proxyServiceProvider.GetRequiredService<DataBuffer>();
    }

    /// <summary>
    /// Запускает обработку входных данных плагина.
    /// </summary>
    /// <param name="variables">Переменные, на основе которых конфигурируется процесс работы плагина.</param>
    /// <param name="securedVariables">Защищённые переменные процесса (пароли, ключи, закрытые сертификаты, и т.д.).</param>
    /// <param name="callback">Обратный вызов, который передает результат плагина.</param>
    /// <param name="cancellationToken">Маркёр для отмены операции мониторинга.</param>
    /// <exception cref="PluginNotConfiguredException">Плагин не сконфигурирован должным образом.</exception>
    /// <exception cref="Exception">Случилась внутренняя ошибка плагина.</exception>
    public async Task Run(IDictionary<string, object> variables, IEnumerable<string> securedVariables, Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback, CancellationToken cancellationToken)
    {
        // Both the stream key and the encoding are validated before any file or buffer work, so a
        // bad configuration fails before any watcher starts.
        var config = variables.ToConfig<Config>();

        if (string.IsNullOrWhiteSpace(config.StreamKey))
        {
            throw new PluginNotConfiguredException("Stream key is not defined.");
        }

        Encoding encoding;

        try
        {
            // Encoding.GetEncoding throws for an unknown name; the catch turns any such failure
            // into PluginNotConfiguredException naming the lower-cased parameter.
            encoding = Encoding.GetEncoding(config.Encoding);
        }
        catch (Exception)
        {
            throw new PluginNotConfiguredException($"Parameter '{nameof(Config.Encoding).ToLower()}' has invalid value: '{config.Encoding}'.");
        }

        SetWatchedPaths(config.Paths);

        var bufferInputSettings = GetBufferInputSettings(config, callback);

        // Disposed when Run returns, which is after the finally block has disposed the watchers
        // and the stop message has been logged.
        using var bufferInput = _dataBuffer.InitInput(bufferInputSettings);

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A full rescan on each pass; a file created between passes gets its watcher on
                // the next pass.
                var currentFileNames = FileHelper.GetFiles(_watchedPaths);

                var linkedFileNames = _fileWatchersMap.Keys.ToList();

                // Plain name difference, for example current {a, b, c} minus linked {a, b} gives
                // {c}.
                var newFileNames = currentFileNames.Except(linkedFileNames).ToList();

                if (newFileNames.Count > 0)
                {
                    WatchFiles(newFileNames, config, bufferInput, encoding, cancellationToken);
                }

                // The snapshot also includes tasks that have already finished; WatchFiles stores a
                // task with every entry, so the null-forgiving operator holds.
                var tasks = _fileWatchersMap.Values.Select(x => x.watchTask!).ToArray();

                // No file exists under any kept path, so there is nothing to wait for and Run
                // ends.
                if (tasks.Length == 0)
                {
                    break;
                }

                // With no refresh interval there is no rescanning: Run waits until every watcher
                // has finished, and files that appear later are ignored.
                if (config.Refresh <= 0)
                {
                    //ждем выполнения всех наблюдателей
                    await Task.WhenAll(tasks);

                    break;
                }

                //ждем выполнения всех наблюдателей, но не более указанного кол-ва мс
                if (Task.WaitAll(tasks, config.Refresh, cancellationToken))
                {
                    break;
                }
            }
        }
        finally
        {
            // Disposing a watcher stops its file system events and releases its semaphore and
            // linked token source; the watch tasks themselves are left as they are.
            foreach (var filename in _fileWatchersMap.Keys)
            {
                if (_fileWatchersMap.TryGetValue(filename, out var element))
                {
                    if (element.watcher is not null || element.watchTask is not null)
                    {
                        element.watcher?.Dispose();
                    }
                }
            }
        }

        _logger.LogInformation("Watching stopped.");
    }

    /// <summary>
    /// Формирует список наблюдаемых путей, в которых есть файлы.
    /// </summary>
    private void SetWatchedPaths(IEnumerable<string> paths)
    {
        // A path is kept only if FileHelper.GetFiles finds at least one file in it; otherwise the
        // error text from GetFiles, or a default message, is logged and the path is skipped.
        foreach (var path in paths)
        {
            var files = FileHelper.GetFiles(path, out string? getFilesError);

            if (files.Count == 0)
            {
                var description = !string.IsNullOrWhiteSpace(getFilesError) ? getFilesError : "The path does not have any files.";

                _logger.LogInformation("Path was ignored: '{Path}' Details: '{Error}'", path, description);

                continue;
            }

            _watchedPaths.Add(path);
        }
    }

    /// <summary>
    /// Запускает наблюдение за файлами, для которых ещё нет наблюдателя.
    /// </summary>
    private void WatchFiles(IEnumerable<string> fileNames, Config config, BufferInput bufferInput, Encoding encoding, CancellationToken cancellationToken)
    {
        // Uses the configured database path, or a default under the working directory; the default
        // is recomputed, and its directory created, on every call.
        var dbFileName = config.Database ?? GetDefaultDbFullFileName();

        foreach (var fileName in fileNames)
        {
            // The check keeps an existing watcher from being replaced when a name is passed again.
            if (!_fileWatchersMap.ContainsKey(fileName))
            {
                // Each watcher gets a new reader instance, because a reader keeps per-read state
                // in Data and BytesRead.
                var watcher = new FileWatcher(fileName, dbFileName, encoding, config.FilePathKey, bufferInput, GetFileContentReader(config), _loggerFactory, cancellationToken);

                // The task is started and stored without being awaited; Run waits on it later
                // together with the others.
                var watchTask = watcher.RunWatch(config.ReadFromHead);

                _fileWatchersMap[fileName] = (watcher, watchTask);
            }
        }
    }

    /// <summary>
    /// Получает настройки входного буфера.
    /// </summary>
    /// <param name="config">Конфигурация.</param>
    /// <param name="callback">Обратный вызов.</param>
    private static BufferInputSettings GetBufferInputSettings(Config config, Func<IDictionary<string, object>, Task<IDictionary<string, object>>> callback)
    {
        // CustomFields is sent through JSON once to get a JsonObject, which the HandleRecord
        // lambda captures and reuses for every record. If CustomFields serializes to the JSON
        // literal null, customFields is null and records pass through unchanged.
        var json = JsonSerializer.Serialize(config.CustomFields);

        var customFields = JsonNode.Parse(json)?.AsObject();

        // Default input name, for example TaskId 42 gives "tail.42".
        var name = config.BufferInputName ?? $"tail.{config.TaskId}";

        return new BufferInputSettings(name, config.StreamKey, config.BufferType, config.Format)
        {
            Separator = Array.Empty<byte>(),
            StreamKey = config.StreamKey,
            ChunkSize = config.ChunkSize,
            HandleRecord = (record) => Task.FromResult(Parse(record, customFields))
        };
    }

    /// <summary>
    /// Дополняет логи пользовательскими полями.
    /// </summary>
    /// <param name="data">Данные.</param>
    /// <param name="customFields">Пользовательские поля.</param>
    private static byte[] Parse(byte[] data, JsonObject? customFields)
    {
        // With no custom fields the bytes are returned untouched and no JSON parsing is done.
        if (customFields == null || customFields.Count == 0)
        {
            return data;
        }

        // JsonNode.Parse returns null only for the JSON literal null, so only such a record is
        // passed through unchanged here.
        var record = JsonNode.Parse(data)?.AsObject();

        if (record == null)
        {
            return data;
        }

        SetCustomFields(record, customFields);

        // A changed record is serialized again with the shared Constants.JsonOptions.
        return JsonSerializer.SerializeToUtf8Bytes(record, Constants.JsonOptions);
    }

    /// <summary>
    /// Получает экземпляр читателя лога.
    /// </summary>
    /// <param name="config">Конфигурация.</param>
    private static IFileContentReader GetFileContentReader(Config config)
    {
        // Distinct drops repeated names, so each parser is built once and tried once per message,
        // in configured order.
        var parserNames = config.MultilineParser.Distinct().ToList();

        // The maximum size of one message in bytes is BufferSize, or ChunkSize when BufferSize is
        // not set.
        var bufferMaxSize = config.BufferSize ?? config.ChunkSize;

        if (parserNames.Count == 0)
        {
            // With no multiline parsers, each line is read as a separate message.
            return new PlainTextReader(bufferMaxSize);
        }

        var parsers = new List<IMultilineParser>();

        foreach (var parserName in parserNames)
        {
            parsers.Add(GetParserByName(parserName));
        }

        return new MultilineReader(parsers, bufferMaxSize);
    }

    /// <summary>
    /// Получает экземпляр парсера по его наименованию.
    /// </summary>
    /// <param name="parserName">Наименование парсера.</param>
    private static IMultilineParser GetParserByName(string parserName)
    {
        // An unknown name throws InvalidOperationException; since this runs inside WatchFiles
        // within Run's try, Run ends after its finally block.
        return parserName switch
        {
            Constants.BuiltInMultilineParsers.Python => new PythonParser(),
            Constants.BuiltInMultilineParsers.Java => new JavaParser(),
            Constants.BuiltInMultilineParsers.Golang => new GolangParser(),
            _ => throw new InvalidOperationException("Unsupported parser: '" + parserName + "'.")
        };
    }

    /// <summary>
    /// Возвращает путь к файлу базы данных по умолчанию.
    /// </summary>
    private static string GetDefaultDbFullFileName()
    {
        // Resolved against the current working directory; CreateDirectory does nothing if the
        // directory already exists.
        var dbDir = Path.Combine(Environment.CurrentDirectory, Constants.DefaultDbDir);

        Directory.CreateDirectory(dbDir);

        return Path.Combine(dbDir, Constants.DefaultDbFileName);
    }

    /// <summary>
    /// Дополняет запись указанными полями.
    /// </summary>
    /// <param name="record">Запись.</param>
    /// <param name="customFields">Пользовательские поля.</param>
    private static void SetCustomFields(JsonObject record, JsonObject customFields)
    {
        // TryAdd keeps keys already in the record, so the record's own fields win: {"level":"x"}
        // with custom {"level":"y","env":"p"} gives {"level":"x","env":"p"}.
        foreach (var node in customFields)
        {
            // Each value is deep-copied through its JSON text because a JsonNode can have only one
            // parent, and the shared customFields nodes are reused for every record.
            var value = node.Value != null ? JsonNode.Parse(node.Value.ToJsonString()) : null;

            record.TryAdd(node.Key, value);
        }
    }
}
