/*
 * Follows one file, through a symbolic link to its final target if there is one, and sends new
 * content to a buffer input as JSON records. RunWatch either sends the content after the saved
 * offset or stores the current length as the offset, then turns on file system events. After that,
 * each Changed event releases a semaphore and each release triggers a read from the saved offset
 * to the end. Offsets are stored per resolved path through TailContext, so a restart resumes where
 * reading stopped. A rename or a delete removes the offset and cancels the loop, and one static
 * semaphore lets only one watcher write to a buffer input at a time.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Plugins.Tail.Configuration;
using Agent.Plugins.Tail.Helpers;
using Agent.Plugins.Tail.Models.Domain;
using Agent.Plugins.Tail.Readers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions.Services;

namespace Agent.Plugins.Tail.Services;

/// <summary>
/// Представляет объект, ведущий наблюдение за файлом.
/// </summary>
public partial class FileWatcher : IDisposable
{
    /// <summary>
    /// A message that is only one of these whitespace sequences is skipped and not sent.
    /// </summary>
    private static readonly string[] _ignoreMessages = { "\r", "\n", "\r\n", "\t" };

    /// <summary>
    /// The longest of these in UTF-8 bytes (2, for "\r\n"), so reads longer than that skip the
    /// string comparison.
    /// </summary>
    private static readonly int _ignoreMessageSize = _ignoreMessages.Select(m => Encoding.UTF8.GetBytes(m).Length).Max();

    /// <summary>
    /// Static, so it is shared by every FileWatcher in the process.
    /// </summary>
    private static SemaphoreSlim _globalSemaphore = new(1, 1);

    private readonly ILogger<FileWatcher> _logger;

    private readonly BufferInput _bufferInput;

    private readonly string _dbFileName;
    private readonly Encoding _encoding;
    private readonly string? _filePathKey;

    private readonly string _fileName;
    private readonly string? _linkTarget;
    /// <summary>
    /// Used for reading, for offset keys and for matching events; _fileName, which may be the link,
    /// is what goes into records under _filePathKey.
    /// </summary>
    private readonly string _resolvedFileName;
    private readonly FileInfo _resolvedFileInfo;
    private readonly FileSystemWatcher _fileSystemWatcher;
    /// <summary>
    /// Starts at 0 with a maximum of 1, so any number of Changed events between two reads collapse
    /// into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;
    private readonly IFileContentReader _fileContentReader;

    /// <summary>
    /// Null when no token was passed; _cancellationToken is then default and never cancelled, so a
    /// rename or delete cannot stop the loop.
    /// </summary>
    private readonly CancellationTokenSource? _watchingCancellationTokenSource;
    private readonly CancellationToken _cancellationToken;

    private const string JsonDataProperty = "data";

    /// <summary>
    /// Инициализирует экземпляр <see cref="FileWatcher"/>.
    /// </summary>
    /// <param name="fileName">Наименование файла.</param>
    /// <param name="dbFileName">Путь к баз лога просмотра файлов.</param>
    /// <param name="encoding">Кодировка.</param>
    /// <param name="filePathKey">Имя поля для наименования файла.</param>
    /// <param name="bufferInput">Входной буфер.</param>
    /// <param name="fileContentReader">Читатель содержимого файла.</param>
    /// <param name="loggerFactory">Фабрика.</param>
    /// <param name="sourceCancellationToken">Маркер отмены.</param>
    public FileWatcher(
        string fileName,
        string dbFileName,
        Encoding encoding,
        string? filePathKey,
        BufferInput bufferInput,
        IFileContentReader fileContentReader,
        ILoggerFactory loggerFactory,
        CancellationToken sourceCancellationToken)
    {
        _bufferInput = bufferInput;

        _dbFileName = dbFileName;
        _filePathKey = filePathKey;

        _logger = loggerFactory.CreateLogger<FileWatcher>();

        _fileName = fileName;
        _encoding = encoding;

        // returnFinalTarget follows a chain of links to its end; the result is null when fileName
        // is not a link.
        _linkTarget = File.ResolveLinkTarget(fileName, returnFinalTarget: true)?.FullName;

        _resolvedFileName = _linkTarget ?? _fileName;

        _resolvedFileInfo = new FileInfo(_resolvedFileName);

        _fileContentReader = fileContentReader;

        _semaphore = new SemaphoreSlim(0, 1);

        // Watches the directory of the resolved file, filtered to its name. Events start off, so
        // no change is handled before RunWatch has set the starting offset.
        _fileSystemWatcher = new FileSystemWatcher()
        {
            Path = Path.GetDirectoryName(_resolvedFileName)!,
            Filter = Path.GetFileName(_resolvedFileName),
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
            EnableRaisingEvents = false
        };

        _fileSystemWatcher.Changed += OnFileChanged;
        _fileSystemWatcher.Renamed += OnFileRenamed;
        _fileSystemWatcher.Deleted += OnFileDeleted;

        // The linked source lets the rename and delete handlers stop only this watcher while still
        // following the caller's token.
        if (sourceCancellationToken != default)
        {
            _watchingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(sourceCancellationToken);
        }

        _cancellationToken = _watchingCancellationTokenSource?.Token ?? default;
    }

    /// <summary>
    /// Обрабатывает событие изменения файла.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // The count check avoids calling Release on a full semaphore, which would throw
        // SemaphoreFullException.
        if (e.FullPath == _resolvedFileName && _semaphore.CurrentCount == 0)
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Обрабатывает событие изменения имени файла.
    /// </summary>
    private async void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        // Only a rename of the watched file counts; its offset record is removed so that a later
        // watcher for that path starts without a saved offset.
        if (e.OldFullPath == _resolvedFileName)
        {
            _logger.LogDebug("File '{File}' has been renamed. Details: '{Old}' -> {New}.", e.OldFullPath, e.OldName, e.Name);

            await DeleteFileRecord();

            _watchingCancellationTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Обрабатывает событие удаления файла.
    /// </summary>
    private async void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        if (e.FullPath == _resolvedFileName)
        {
            _logger.LogDebug("File '{File}' has been deleted.", e.FullPath);

            await DeleteFileRecord();

            _watchingCancellationTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Запускает наблюдателя.
    /// </summary>
    /// <param name="readFromHead">Параметр, определяющий, что чтение файла начинается с начала.</param>
    public async Task RunWatch(bool readFromHead)
    {
        if (string.IsNullOrWhiteSpace(_linkTarget))
        {
            _logger.LogInformation("Watching for file '{File}'..", _resolvedFileName);
        }
        else
        {
            _logger.LogInformation("Watching for file '{File}' referenced by '{Link}'..", _resolvedFileName, _fileName);
        }

        try
        {
            // With readFromHead, content is sent from the saved offset, or from 0 if there is
            // none. Otherwise the current length is saved, overwriting any earlier offset, so only
            // content appended later is sent.
            if (readFromHead)
            {
                await SendFileLastContent(_cancellationToken);
            }
            else
            {
                _resolvedFileInfo.Refresh();

                await SaveFileState(_resolvedFileInfo.Length, _resolvedFileInfo.CreationTime, _cancellationToken);
            }

            _fileSystemWatcher.EnableRaisingEvents = true;

            while (!_cancellationToken.IsCancellationRequested)
            {
                // WaitAsync throws OperationCanceledException on cancellation, which the catch
                // below logs.
                await _semaphore.WaitAsync(_cancellationToken);

                await SendFileLastContent(_cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, ends here, so the RunWatch task completes
            // without faulting and Run's waits see it as finished.
            _logger.LogError("Watching for file '{File}' stopped. Error: {Error}", _resolvedFileName, ex.Message);
        }
    }

    /// <summary>
    /// Выполняет высвобождение занятых наблюдателем ресурсов.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);

        _fileSystemWatcher.Dispose();
        _semaphore.Dispose();

        _watchingCancellationTokenSource?.Dispose();
    }

    /// <summary>
    /// Отсылает содержимое последних строк файла.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Число отправленных байт.</returns>
    private async Task<long> SendFileLastContent(CancellationToken cancellationToken)
    {
        long totalSent = 0;

        // A new stream is opened on each call; the sharing flags let the writer keep appending and
        // allow the file to be renamed or deleted while it is open.
        using var fileStream = new FileStream(_resolvedFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        await SeekStreamToLastPosition(fileStream, cancellationToken);

        long startPosition = fileStream.Position;

        // The saved offset already equals the length, so there is nothing new and no state is
        // saved.
        if (startPosition == fileStream.Length)
        {
            return totalSent;
        }

        _logger.LogDebug("Changes detected in file: {Filename} size={Size}.", Path.GetFileName(_resolvedFileName), fileStream.Length - startPosition);

        int bytesRead;

        // Each pass is one line, or one merged multiline message, and the loop ends when the
        // reader returns 0.
        while ((bytesRead = await _fileContentReader.ReadAsync(fileStream, cancellationToken)) > 0)
        {
            if (_fileContentReader.Data == null)
            {
                continue;
            }

            // Data can be longer than the read (PlainTextReader always allocates the full buffer),
            // so only bytesRead bytes are decoded.
            var log = _encoding.GetString(_fileContentReader.Data, 0, bytesRead);

            // For example a 2-byte "\r\n" read is skipped, but the stream has moved past it, so it
            // still counts toward the saved offset.
            if (bytesRead <= _ignoreMessageSize && _ignoreMessages.Contains(log))
            {
                continue;
            }

            var record = GetRecord(log);

            if (record != null && !string.IsNullOrWhiteSpace(_filePathKey))
            {
                // Overwrites any field of the same name in the parsed JSON with the watched name,
                // which is the link path when there is one.
                record[_filePathKey] = _fileName;
            }

            await _globalSemaphore.WaitAsync(cancellationToken);

            try
            {
                await _bufferInput.Write(JsonSerializer.SerializeToUtf8Bytes(record, Constants.JsonOptions), cancellationToken);
            }
            finally
            {
                _globalSemaphore.Release();
            }

            // Counts bytes read from the file, not the size of the serialized records.
            totalSent += bytesRead;
        }

        // The offset is saved once, after all reads. If a write throws earlier, nothing is saved
        // and the next call sends the same content again from the old offset.
        if (fileStream.Position > startPosition)
        {
            _resolvedFileInfo.Refresh();

            await SaveFileState(fileStream.Position, _resolvedFileInfo.CreationTime, cancellationToken);
        }

        return totalSent;
    }

    /// <summary>
    /// Позиционирует поток чтения файла согласно последней сохранённой позиции.
    /// </summary>
    /// <param name="stream">Входной поток.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    private async Task SeekStreamToLastPosition(Stream stream, CancellationToken cancellationToken)
    {
        var position = await GetFileLastPosition(cancellationToken);

        // A zero offset, or one past the end (for example saved 5000 while the file is now 1200
        // bytes), leaves the stream at 0, so the whole file is read again.
        if (position > 0 && position <= stream.Length)
        {
            stream.Seek(position, SeekOrigin.Begin);
        }
        else
        {
            _logger.LogDebug("Setting file position was ignored. Last saved position: {Last}, file size: {Size}.", position, stream.Length);
        }
    }

    /// <summary>
    /// Возвращает последнюю позицию, с которой выполняется чтение, файла.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    private async Task<long> GetFileLastPosition(CancellationToken cancellationToken)
    {
        // A short-lived context per call on the configured database file; the query is read-only,
        // so it is not tracked.
        await using var dbContext = new TailContext(_dbFileName);

        var data = await dbContext.FileReadOffsets
            .AsNoTracking()
            .Where(f => f.Filename == _resolvedFileName)
            .FirstOrDefaultAsync(cancellationToken);

        if (data == null)
        {
            _logger.LogDebug("Position for file '{File}' was set to 0. Details: record was not found in db.", _resolvedFileName);

            return 0;
        }

        return data.Position;
    }

    /// <summary>
    /// Сохраняет последнюю позицию, с которой выполняется чтение, файла.
    /// </summary>
    /// <param name="position">Позиция.</param>
    /// <param name="createdAt">Дата создания файла.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    private async Task SaveFileState(long position, DateTime createdAt, CancellationToken cancellationToken)
    {
        await using var dbContext = new TailContext(_dbFileName);

        // Insert or update of the single record kept per resolved path.
        var data = await dbContext.FileReadOffsets.FirstOrDefaultAsync(f => f.Filename == _resolvedFileName, cancellationToken);

        if (data == null)
        {
            dbContext.FileReadOffsets.Add(new FileReadOffset { Filename = _resolvedFileName, Position = position, CreatedAt = createdAt });
        }
        else
        {
            data.Position = position;
            data.CreatedAt = createdAt;
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Удаляет запись о последней позции чтения файла.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    private async Task DeleteFileRecord(CancellationToken cancellationToken = default)
    {
        // Errors are logged rather than thrown because the callers are async void event handlers,
        // where an exception would not reach RunWatch.
        try
        {
            await using var dbContext = new TailContext(_dbFileName);

            await dbContext.FileReadOffsets.Where(r => r.Filename == _resolvedFileName).ExecuteDeleteAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError("Position of file '{File}' was not deleted. Error: {Error}", _resolvedFileName, ex.Message);
        }
    }

    /// <summary>
    /// Возвращает запись, полученную из сообщения.
    /// </summary>
    /// <param name="log">Сообщение.</param>
    private JsonObject GetRecord(string log)
    {
        // Only the JSON format tries to parse the line; invalid JSON, non-object JSON and other
        // formats are wrapped as {"data": line}.
        if (_bufferInput.Settings.Format == Constants.BufferFormats.Json)
        {
            if (JsonHelper.TryParseObject(log, out JsonObject? record))
            {
                return record!;
            }
        }

        return new JsonObject { { JsonDataProperty, log } };
    }
}
