/*
 * Coordinates ISO mount, eject, refresh and recent-history actions for a UI, and exposes
 * observable state plus a status message. Every public async action runs through
 * RunExclusiveAsync. It admits one operation at a time through a single-permit semaphore, clears
 * or keeps the error flag, and turns expected exceptions into status text through SetError. After
 * each mount-service call the mounted list is re-read from the service, and local fallbacks keep
 * an image visible when that re-read fails. Lifecycle fields under one lock let StopAsync wait for
 * in-flight operations and let Dispose defer releasing the semaphore until the last operation
 * finishes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FenlaNor.Core.Models;
using FenlaNor.Core.Services;
using FenlaNor.Core.Storage;
using FenlaNor.Core.Validation;

namespace FenlaNor.App.ViewModels;

/// <summary>
/// PropertyChanged and MountedStateChanged are raised synchronously on whichever thread runs the
/// operation's code or its continuations.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763")]
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The same cap is used by AddRecentAsync when saving and by ReplaceRecentItems when loading,
    /// so stored and displayed history both stop at 15 entries.
    /// </summary>
    private const int RecentItemLimit = 15;
    private readonly IIsoMountService _mountService;
    private readonly IAppStateStore _stateStore;
    private readonly IExplorerIntegrationService _explorerIntegration;
    /// <summary>
    /// A single permit means at most one init, refresh, mount, eject or clear runs at once, and
    /// later callers queue in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Guards _acceptingOperations, _disposeRequested, _pendingOperations and _operationsDrained,
    /// which RunExclusiveAsync, StopAsync and Dispose all read and write.
    /// </summary>
    private readonly object _lifecycleSync = new();
    private string _statusMessage = "Ready to mount an ISO.";
    private bool _isBusy;
    private bool _hasError;
    private bool _explorerActionEnabled;
    private bool _acceptingOperations = true;
    private bool _disposeRequested;
    /// <summary>
    /// Counts operations admitted by RunExclusiveAsync, including those still waiting for the gate.
    /// Zero means the gate may be disposed and the drain task completed.
    /// </summary>
    private int _pendingOperations;
    /// <summary>
    /// StopAsync creates this only when operations are pending, and the last operation to finish
    /// completes it.
    /// </summary>
    private TaskCompletionSource? _operationsDrained;

    public ObservableCollection<MountedIso> MountedIsos { get; } = [];
    public ObservableCollection<string> RecentIsoPaths { get; } = [];

    public MainViewModel(
        IIsoMountService mountService,
        IAppStateStore stateStore,
        IExplorerIntegrationService explorerIntegration)
    {
        _mountService = mountService;
        _stateStore = stateStore;
        _explorerIntegration = explorerIntegration;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised after every change to MountedIsos made by the replace, add and remove helpers, even
    /// when the contents end up the same.
    /// </summary>
    public event EventHandler? MountedStateChanged;

    public bool HasMountedIsos => MountedIsos.Count > 0;
    public bool HasRecentIsos => RecentIsoPaths.Count > 0;
    /// <summary>
    /// Read under the lock because StopAsync and Dispose clear the flag.
    /// </summary>
    public bool CanAcceptOperations
    {
        get
        {
            lock (_lifecycleSync)
            {
                return _acceptingOperations;
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public bool ExplorerActionEnabled
    {
        get => _explorerActionEnabled;
        private set => SetProperty(ref _explorerActionEnabled, value);
    }

    /// <summary>
    /// Loads saved history first, then Explorer registration, then the mounted list. An expected
    /// failure at any step ends the sequence and appears as an error status.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
        => RunExclusiveAsync(async () =>
        {
            AppState state = await _stateStore.LoadAsync(cancellationToken);
            ReplaceRecentItems(state.RecentIsoPaths ?? []);
            RefreshExplorerState();
            await RefreshMountedAsync(cancellationToken);
        }, cancellationToken);

    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshAsync(false, cancellationToken);

    /// <summary>
    /// With preserveStatus true, the current error flag and message survive the refresh unless the
    /// mounted list actually changed while no error is shown.
    /// </summary>
    public Task RefreshAsync(bool preserveStatus, CancellationToken cancellationToken = default)
        => RunExclusiveAsync(() => RefreshMountedAsync(cancellationToken, preserveStatus), cancellationToken, preserveStatus);

    public Task MountAsync(string candidatePath, CancellationToken cancellationToken = default)
        => RunExclusiveAsync(async () =>
        {
            // A rejected path throws before the mount service is called, and RunExclusiveAsync
            // reports it as an error status.
            ValidatedIsoPath validated = IsoPathPolicy.ValidateExistingLocalIso(candidatePath);
            MountedIso mounted;
            try
            {
                mounted = await _mountService.MountAsync(validated, cancellationToken);
            }
            catch (PartialMountException partial)
            {
                // TryRefreshMountedAsync returns null on success, so a non-null result means the
                // list could not be re-read.
                if (await TryRefreshMountedAsync(CancellationToken.None) is not null)
                {
                    // The refresh failed; keep the partially mounted image visible and manageable.
                    AddOrReplaceMountedItem(partial.Image);
                }

                HasError = true;
                // After a successful refresh, whether the image is in the list decides the
                // message: the partial-mount text if Windows still lists it, otherwise advice to
                // mount again.
                StatusMessage = MountedIsos.Any(item => string.Equals(item.ImagePath, partial.Image.ImagePath, StringComparison.OrdinalIgnoreCase))
                    ? partial.Message
                    : $"Windows no longer reports {partial.Image.DisplayName} as mounted. Try mounting it again.";
                return;
            }
            catch
            {
                // Other failures still re-read the list so the UI matches Windows, then rethrow
                // for RunExclusiveAsync to report as status or let propagate.
                await TryRefreshMountedAsync(CancellationToken.None);
                throw;
            }

            // Later failures are collected instead of thrown, so the mount result is reported
            // together with whatever went wrong afterwards.
            Exception? historyError = null;
            try
            {
                // Windows has already mounted the image. Recent history is a secondary concern,
                // so a save failure must not remove the good mount from the interface or suppress refresh.
                await AddRecentAsync(validated.Value, CancellationToken.None);
            }
            catch (Exception exception) when (IsExpectedOperationalException(exception))
            {
                Trace.WriteLine(exception);
                historyError = exception;
            }

            // If the refresh fails, keep the returned image visible so it can still be ejected.
            Exception? refreshError = await TryRefreshMountedAsync(CancellationToken.None);
            if (refreshError is not null)
            {
                AddOrReplaceMountedItem(mounted);
            }

            // Entries match by image path, ignoring case, so a refreshed entry counts even if its
            // other fields differ from the returned one.
            bool reportedMounted = MountedIsos.Any(item => string.Equals(item.ImagePath, mounted.ImagePath, StringComparison.OrdinalIgnoreCase));
            // A refresh that succeeds but omits the image means the mount did not last, and this
            // message takes precedence over any history error.
            if (refreshError is null && !reportedMounted)
            {
                HasError = true;
                StatusMessage = $"Windows no longer reports {mounted.DisplayName} as mounted. Try mounting it again.";
                return;
            }

            // A refresh failure wins over a history failure in the message. When only history
            // failed, the drive letter from the mount result is still shown.
            if (historyError is not null || refreshError is not null)
            {
                HasError = true;
                StatusMessage = refreshError is null
                    ? $"Mounted {mounted.DisplayName} as {mounted.DriveDisplay}, but recent history could not be saved."
                    : $"Mounted {mounted.DisplayName}, but the mounted list could not be refreshed. Use Refresh to retry.";
                return;
            }

            StatusMessage = $"Mounted {mounted.DisplayName} as {mounted.DriveDisplay}.";
        }, cancellationToken);

    public Task EjectAsync(MountedIso image, CancellationToken cancellationToken = default)
    {
        // Checked outside RunExclusiveAsync, so a null image throws to the caller instead of
        // becoming a status message.
        ArgumentNullException.ThrowIfNull(image);
        return RunExclusiveAsync(async () =>
        {
            try
            {
                await _mountService.EjectAsync(image, cancellationToken);
            }
            catch
            {
                // The eject may have partly succeeded. Refresh immediately so remaining
                // drive letters stay visible and manageable.
                await TryRefreshMountedAsync(CancellationToken.None);
                throw;
            }

            // If re-reading fails after a successful eject, the image is removed locally so the
            // list does not keep showing it.
            if (await TryRefreshMountedAsync(CancellationToken.None) is not null)
            {
                RemoveMountedItem(image);
                HasError = true;
                StatusMessage = $"Ejected {image.DisplayName}, but the mounted list could not be refreshed. Use Refresh to retry.";
                return;
            }

            // A successful refresh that still lists the path means Windows did not release the
            // image.
            if (MountedIsos.Any(item => string.Equals(item.ImagePath, image.ImagePath, StringComparison.OrdinalIgnoreCase)))
            {
                HasError = true;
                StatusMessage = $"Windows still reports {image.DisplayName} as mounted. Use Refresh to check again.";
                return;
            }

            StatusMessage = $"Ejected {image.DisplayName}.";
        }, cancellationToken);
    }

    public Task ClearRecentAsync(CancellationToken cancellationToken = default)
        => RunExclusiveAsync(async () =>
        {
            // The empty state is saved before the collection is cleared, so a failed save leaves
            // the displayed history unchanged.
            await _stateStore.SaveAsync(new AppState(), cancellationToken);
            RecentIsoPaths.Clear();
            OnPropertyChanged(nameof(HasRecentIsos));
            StatusMessage = "Recent ISO history cleared.";
        }, cancellationToken);

    /// <summary>
    /// Runs synchronously outside the operation gate and only checks that shutdown has not begun.
    /// Every exception is caught here, not just the expected kinds.
    /// </summary>
    public void ToggleExplorerAction()
    {
        if (!CanAcceptOperations)
        {
            return;
        }

        try
        {
            // Registration is checked and changed for the current process path. A null path throws
            // and is reported through SetError.
            string executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Windows did not provide the application path.");
            if (_explorerIntegration.IsRegistered(executable))
            {
                _explorerIntegration.Unregister();
                ExplorerActionEnabled = false;
                StatusMessage = "Removed the Explorer context-menu action.";
            }
            else
            {
                _explorerIntegration.Register(executable);
                ExplorerActionEnabled = true;
                StatusMessage = "Added “Mount with FenlaNor” to Explorer.";
            }

            HasError = false;
        }
        catch (Exception exception)
        {
            SetError(exception);
        }
    }

    /// <summary>
    /// Repeated calls return early. If operations are still pending, the semaphore is left for the
    /// last of them to dispose in RunExclusiveAsync, so queued waiters never wait on a disposed
    /// semaphore.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleSync)
        {
            if (_disposeRequested)
            {
                return;
            }

            _acceptingOperations = false;
            _disposeRequested = true;
            if (_pendingOperations == 0)
            {
                _operationGate.Dispose();
            }
        }
    }

    /// <summary>
    /// Stops admitting new work without disposing anything. The returned task completes once the
    /// pending count reaches zero, and repeated calls share one drain task.
    /// </summary>
    public Task StopAsync()
    {
        lock (_lifecycleSync)
        {
            _acceptingOperations = false;
            if (_pendingOperations == 0)
            {
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // lock, where RunExclusiveAsync's finally block calls TrySetResult.
            _operationsDrained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _operationsDrained.Task;
        }
    }

    private async Task RefreshMountedAsync(CancellationToken cancellationToken, bool preserveStatus = false)
    {
        IReadOnlyList<MountedIso> images = await _mountService.GetMountedAsync(cancellationToken);
        // Compared as sets using MountedIso equality, so a change in order alone does not count as
        // a change.
        bool changed = !MountedIsos.ToHashSet().SetEquals(images);
        ReplaceMountedItems(images);
        // Example: with preserveStatus true and one image added while HasError is false, the
        // status becomes "2 ISO files are mounted." If HasError is true, the error message stays.
        if (!preserveStatus || (changed && !HasError))
        {
            StatusMessage = images.Count == 0
                ? "No ISO files are mounted."
                : $"{images.Count} ISO file{(images.Count == 1 ? " is" : "s are")} mounted.";
        }
    }

    private async Task AddRecentAsync(string imagePath, CancellationToken cancellationToken)
    {
        // Example: with A, B, C saved and B mounted again, the list becomes B, A, C. With 15 other
        // entries already saved, the last one falls off.
        List<string> paths = [imagePath];
        paths.AddRange(RecentIsoPaths.Where(path => !string.Equals(path, imagePath, StringComparison.OrdinalIgnoreCase)));
        string[] updatedPaths = paths.Take(RecentItemLimit).ToArray();
        // Persisted before the collection is updated, so a save failure leaves the displayed
        // history as it was.
        await _stateStore.SaveAsync(new AppState { RecentIsoPaths = [.. updatedPaths] }, cancellationToken);
        ReplaceRecentItems(updatedPaths);
    }

    /// <summary>
    /// Returns the exception instead of throwing so callers can choose a fallback. Exception types
    /// outside the expected list still propagate.
    /// </summary>
    private async Task<Exception?> TryRefreshMountedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A successful refresh is authoritative even when it is empty.
            ReplaceMountedItems(await _mountService.GetMountedAsync(cancellationToken));
            return null;
        }
        catch (Exception exception) when (IsExpectedOperationalException(exception))
        {
            // Trace only; the caller reports the failure.
            Trace.WriteLine(exception);
            return exception;
        }
    }

    private void AddOrReplaceMountedItem(MountedIso image)
    {
        // Replaces by path so the same image never appears twice. The incoming entry is always
        // appended at the end.
        MountedIso? existing = MountedIsos.FirstOrDefault(item => string.Equals(item.ImagePath, image.ImagePath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            MountedIsos.Remove(existing);
        }

        MountedIsos.Add(image);
        OnPropertyChanged(nameof(HasMountedIsos));
        MountedStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RemoveMountedItem(MountedIso image)
    {
        MountedIso? existing = MountedIsos.FirstOrDefault(item => string.Equals(item.ImagePath, image.ImagePath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            MountedIsos.Remove(existing);
        }

        OnPropertyChanged(nameof(HasMountedIsos));
        MountedStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears and re-adds instead of diffing, so bound views see a reset followed by one add per
    /// image.
    /// </summary>
    private void ReplaceMountedItems(IEnumerable<MountedIso> images)
    {
        MountedIsos.Clear();
        foreach (MountedIso image in images)
        {
            MountedIsos.Add(image);
        }

        OnPropertyChanged(nameof(HasMountedIsos));
        MountedStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ReplaceRecentItems(IEnumerable<string> paths)
    {
        RecentIsoPaths.Clear();
        // Filters whatever the store returned: blank entries and paths longer than 32,767
        // characters are dropped, case-insensitive duplicates keep their first occurrence, and at
        // most 15 remain.
        foreach (string path in paths
                     .Where(path => !string.IsNullOrWhiteSpace(path) && path.Length <= 32_767)
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Take(RecentItemLimit))
        {
            RecentIsoPaths.Add(path);
        }

        OnPropertyChanged(nameof(HasRecentIsos));
    }

    /// <summary>
    /// Any failure, including a missing process path, just shows the action as disabled. The
    /// exception is traced but not shown as status.
    /// </summary>
    private void RefreshExplorerState()
    {
        try
        {
            string? executable = Environment.ProcessPath;
            ExplorerActionEnabled = executable is not null && _explorerIntegration.IsRegistered(executable);
        }
        catch (Exception exception)
        {
            Trace.WriteLine(exception);
            ExplorerActionEnabled = false;
        }
    }

    private async Task RunExclusiveAsync(
        Func<Task> operation,
        CancellationToken cancellationToken,
        bool preserveStatus = false)
    {
        // Admission and the pending count change under one lock, so StopAsync and Dispose see a
        // consistent count.
        lock (_lifecycleSync)
        {
            if (!_acceptingOperations)
            {
                return;
            }

            _pendingOperations++;
        }

        bool entered = false;
        try
        {
            // Cancellation while waiting throws OperationCanceledException, which is not in the
            // expected list and propagates after the finally block. Because entered stays false,
            // the gate is not released.
            await _operationGate.WaitAsync(cancellationToken);
            entered = true;
            // Rechecked after the wait because StopAsync or Dispose may have run while this
            // operation was queued. In that case it exits without running.
            lock (_lifecycleSync)
            {
                if (!_acceptingOperations)
                {
                    return;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            IsBusy = true;
            // preserveStatus keeps an existing error visible across a background refresh.
            if (!preserveStatus)
            {
                HasError = false;
            }

            await operation();
        }
        catch (Exception exception) when (IsExpectedOperationalException(exception))
        {
            // Only expected exception types become status text. Others escape to the caller after
            // the finally block has cleaned up.
            SetError(exception);
        }
        finally
        {
            // Released only when WaitAsync succeeded, so the permit count never exceeds one.
            if (entered)
            {
                IsBusy = false;
                _operationGate.Release();
            }

            lock (_lifecycleSync)
            {
                _pendingOperations--;
                // The last operation to finish disposes the gate if Dispose already ran, and
                // completes any pending StopAsync task.
                if (_pendingOperations == 0)
                {
                    if (_disposeRequested)
                    {
                        _operationGate.Dispose();
                    }

                    _operationsDrained?.TrySetResult();
                }
            }
        }
    }

    /// <summary>
    /// These failure kinds become user-facing error status. Any other type propagates from
    /// RunExclusiveAsync and TryRefreshMountedAsync, and MountAsync's history catch lets it
    /// through.
    /// </summary>
    private static bool IsExpectedOperationalException(Exception exception)
        => exception is IsoPathValidationException
            or DiskImageOperationException
            or PartialMountException
            or ManagementException
            or COMException
            or IOException
            or UnauthorizedAccessException
            or TimeoutException
            or InvalidOperationException;

    private void SetError(Exception exception)
    {
        Trace.WriteLine(exception);
        HasError = true;
        // Example: a ManagementException with ErrorCode NotFound gets the invalid-or-unavailable
        // text, other ManagementExceptions get the general advice, and any other type shows its
        // own Message.
        StatusMessage = exception switch
        {
            UnauthorizedAccessException => "Windows denied the operation. Check the ISO file permissions and try again.",
            ManagementException { ErrorCode: ManagementStatus.NotFound } => "Windows could not open that ISO. The image may be invalid or unavailable.",
            ManagementException => "Windows could not complete the ISO operation. Check that the file is a valid ISO on a local drive and that you can open it. Close any files open from the mounted drive, then try again.",
            _ => exception.Message
        };
    }

    /// <summary>
    /// Raises PropertyChanged only when the value differs, so assigning the same status text
    /// triggers no update.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
