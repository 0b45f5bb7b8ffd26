/*
 * Loads and saves AppState as JSON in one file, by default state.json in a FenlaNor folder under
 * local application data. A one-slot semaphore keeps this instance's loads and saves from
 * overlapping. A missing file, a JSON null or a broken file all load as an empty AppState, while
 * other I/O errors still throw.
 */
using System.Text.Json;

namespace FenlaNor.Core.Storage;

public sealed class JsonAppStateStore : IAppStateStore, IDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// Belongs to this instance only, so two stores on the same path don't wait for each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonAppStateStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenlaNor",
            "state.json"))
    {
    }

    public JsonAppStateStore(string filePath)
    {
        // Made absolute once, so a relative path resolves against the current directory at
        // construction time, not at each call.
        _filePath = Path.GetFullPath(filePath);
    }

    public async Task<AppState> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Waited before the try, so a cancelled wait throws without releasing a slot it never
        // took.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (!File.Exists(_filePath))
            {
                return new AppState();
            }

            await using FileStream stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AppState>(stream, cancellationToken: cancellationToken) ?? new AppState();
        }
        catch (JsonException)
        {
            // A damaged file must not stop the start. The next save replaces it.
            return new AppState();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AppState state, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Creates any missing parent folders first, since File.Create fails on a folder that
            // doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Written beside the state file and moved over it, so a failed save leaves the old file whole.
            string temporaryPath = _filePath + ".tmp";
            await using (FileStream stream = File.Create(temporaryPath))
            {
                await JsonSerializer.SerializeAsync(stream, state, cancellationToken: cancellationToken);
            }

            // overwrite: true lets every save after the first replace the existing file instead of
            // throwing.
            File.Move(temporaryPath, _filePath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _gate.Dispose();
    }
}
