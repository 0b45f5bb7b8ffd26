/*
 * Runs the app from the system tray. Startup parses the command line. If another instance already
 * holds the SingleInstanceCoordinator, this process forwards its request to that instance and
 * shuts down. The primary instance builds the state store, view model, main window and tray icon,
 * then listens for forwarded messages. Those messages wait on _initializationReady until the view
 * model's first initialization ends. Tray actions and window exit requests all run through
 * RunUiActionAndObserveAsync, which puts the work on the UI dispatcher and turns failures into a
 * warning box. Exit waits for startup, stops the coordinator and view model, then closes the
 * window, and OnExit disposes what the class owns.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using FenlaNor.App.Infrastructure;
using FenlaNor.App.ViewModels;
using FenlaNor.Core.Models;
using FenlaNor.Core.Storage;
using FenlaNor.Core.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace FenlaNor.App;

[SupportedOSPlatform("windows10.0.17763")]
public partial class App : Application, IDisposable
{
    /// <summary>
    /// Completed when startup's initialization finishes or fails, so forwarded IPC messages never
    /// reach a half-built view model. RunContinuationsAsynchronously keeps awaiting handlers from
    /// running inline inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _initializationReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SingleInstanceCoordinator? _coordinator;
    private JsonAppStateStore? _stateStore;
    private MainViewModel? _viewModel;
    private MainWindow? _mainWindow;
    private NotifyIcon? _notifyIcon;
    private Icon? _applicationIcon;
    /// <summary>
    /// Created with initial ownership false, so it only keeps the named mutex in existence for the
    /// life of the process; it is released in Dispose.
    /// </summary>
    private Mutex? _installerGuard;
    /// <summary>
    /// Set once shutdown begins. It stops the window from being shown, automatic refresh from being
    /// enabled and error dialogs from appearing.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Kept so ExitApplicationAsync can wait for startup before stopping the services startup
    /// created.
    /// </summary>
    private Task _startupTask = Task.CompletedTask;

    /// <summary>
    /// Must be async void because it overrides a void method. Any startup failure, including a
    /// rejected command line, is logged, releases waiting IPC handlers, is shown to the user, and
    /// ends the process with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _startupTask = StartAsync(e.Args);

        try
        {
            await _startupTask;
        }
        catch (Exception exception)
        {
            Trace.WriteLine(exception);
            // Without this, a HandleIpcMessageAsync call waiting on initialization would hang
            // forever after a failed start.
            _initializationReady.TrySetResult();
            MessageBox.Show(
                "FenlaNor could not start. Please close it and try again.\n\n" + exception.Message,
                "FenlaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task StartAsync(string[] arguments)
    {
        // Parsed before the instance check, so a bad command line fails in both primary and
        // secondary instances.
        var launchMessage = ParseLaunchMessage(arguments);
        _coordinator = new SingleInstanceCoordinator("v1");
        // A secondary instance always shuts down normally, even when forwarding fails and only a
        // warning is shown.
        if (!_coordinator.IsPrimary)
        {
            try
            {
                await _coordinator.ForwardAsync(launchMessage);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    "FenlaNor is already starting, but Windows could not pass it this request.\n\n" + exception.Message,
                    "FenlaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            Shutdown();
            return;
        }

        _stateStore = new JsonAppStateStore();
        _installerGuard = new Mutex(false, "Local\\FenlaNor.AppRunning");
        _viewModel = new MainViewModel(
            new WindowsIsoMountService(),
            _stateStore,
            new ExplorerIntegrationService());
        // The tray menu's Mounted ISOs list is rebuilt whenever the view model reports a mount
        // change.
        _viewModel.MountedStateChanged += ViewModel_MountedStateChanged;
        _mainWindow = new MainWindow(_viewModel);
        // Ctrl+Q and the window's Exit button take the same exit path as the tray's Exit item.
        _mainWindow.ExitRequested += (_, _) => _ = RunUiActionAndObserveAsync(ExitApplicationAsync);
        MainWindow = _mainWindow;

        CreateTrayIcon();
        // Listening starts before initialization; incoming messages block on _initializationReady
        // until the finally below runs.
        _coordinator.StartListening(HandleIpcMessageAsync);
        _mainWindow.ShowAndActivate();
        try
        {
            await _viewModel.InitializeAsync();
            // Skipped if an exit was requested while initialization was still running.
            if (!_isExiting)
            {
                _mainWindow.EnableAutomaticRefresh();

            }

            // A path from the command line is mounted only after initialization, for example
            // "--mount disc.iso" after the path has been resolved to a full path.
            if (launchMessage.Command == IpcCommand.Mount && launchMessage.Path is not null)
            {
                await _viewModel.MountAsync(launchMessage.Path);
            }
        }
        finally
        {
            // In a finally block so forwarded messages are released even if initialization or the
            // launch mount throws; that exception then reaches OnStartup.
            _initializationReady.TrySetResult();
        }

        // Rebuilt so the menu reflects mounts found during initialization; not reached if
        // initialization threw.
        RebuildTrayMenu();
    }

    /// <summary>
    /// Shows the window unless the app is exiting, then mounts the forwarded path on the UI thread.
    /// </summary>
    private async Task HandleIpcMessageAsync(IpcMessage message)
    {
        await _initializationReady.Task;
        if (!_isExiting)
        {
            await Dispatcher.InvokeAsync(() => _mainWindow?.ShowAndActivate());
        }

        if (message.Command == IpcCommand.Mount && message.Path is not null && _viewModel is not null)
        {
            // InvokeAsync with a Task-returning lambda yields a nested task; Unwrap makes this
            // await the mount itself rather than only its start.
            await Dispatcher.InvokeAsync(
                () => _viewModel.MountAsync(message.Path),
                System.Windows.Threading.DispatcherPriority.Normal).Task.Unwrap();
        }
    }

    private void ViewModel_MountedStateChanged(object? _, EventArgs __)
    {
        // Posted at Background priority so the rebuild runs on the UI thread after pending work,
        // whichever thread raised the event.
        _ = Dispatcher.BeginInvoke(RebuildTrayMenu, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void CreateTrayIcon()
    {
        _applicationIcon = LoadApplicationIcon();
        _notifyIcon = new NotifyIcon
        {
            Icon = _applicationIcon,
            Text = "FenlaNor",
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => _ = RunUiActionAndObserveAsync(() =>
        {
            ShowMainWindow();
            return Task.CompletedTask;
        });
        RebuildTrayMenu();
    }

    /// <summary>
    /// Prefers the executable's own icon. The fallback is a clone of the stock icon, so Dispose
    /// never disposes the shared system icon.
    /// </summary>
    private static Icon LoadApplicationIcon()
    {
        var executablePath = Environment.ProcessPath;
        if (executablePath is not null)
        {
            var embedded = Icon.ExtractAssociatedIcon(executablePath);
            if (embedded is not null)
            {
                return embedded;
            }
        }

        return (Icon)SystemIcons.Application.Clone();
    }

    private void RebuildTrayMenu()
    {
        // Not replaced while the menu is open; the Closed handler below posts a rebuild afterwards
        // to pick up any skipped change.
        if (_notifyIcon is null || _notifyIcon.ContextMenuStrip?.Visible == true)
        {
            return;
        }

        var menu = new ContextMenuStrip();
        menu.Closed += (_, _) => _ = Dispatcher.BeginInvoke(RebuildTrayMenu, System.Windows.Threading.DispatcherPriority.Background);
        menu.Items.Add("Open FenlaNor", null, (_, _) => _ = RunUiActionAndObserveAsync(() =>
        {
            ShowMainWindow();
            return Task.CompletedTask;
        }));
        menu.Items.Add("Mount an ISO...", null, (_, _) => _ = RunUiActionAndObserveAsync(async () =>
        {
            ShowMainWindow();
            if (_mainWindow is not null)
            {
                await _mainWindow.PickAndMountAsync();
            }
        }));

        // Disabled when no images are mounted. It is also disabled when the view model is null,
        // because the lifted comparison null > 0 is false.
        var mounted = new ToolStripMenuItem("Mounted ISOs") { Enabled = _viewModel?.MountedIsos.Count > 0 };
        if (_viewModel is not null)
        {
            foreach (var image in _viewModel.MountedIsos)
            {
                // One Eject item per mounted image, each closure capturing its own image.
                var item = new ToolStripMenuItem($"Eject {image.DisplayName} ({image.DriveDisplay})");
                item.Click += (_, _) => _ = RunUiActionAndObserveAsync(async () =>
                {
                    await _viewModel.EjectAsync(image);
                });
                mounted.DropDownItems.Add(item);
            }
        }

        menu.Items.Add(mounted);
        menu.Items.Add("Refresh", null, (_, _) => _ = RunUiActionAndObserveAsync(async () =>
        {
            if (_viewModel is not null)
            {
                await _viewModel.RefreshAsync();
            }
        }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => _ = RunUiActionAndObserveAsync(ExitApplicationAsync));

        // The new menu is attached before the old one is disposed, so the icon always has a menu.
        var old = _notifyIcon.ContextMenuStrip;
        _notifyIcon.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private void ShowMainWindow()
    {
        _mainWindow?.ShowAndActivate();
    }

    /// <summary>
    /// Runs the action on the UI thread: directly if already there, otherwise through the
    /// dispatcher, with Unwrap so the await covers the whole action. Exceptions are caught, logged
    /// and shown unless exiting, so callers that discard the returned task still surface errors.
    /// </summary>
    private async Task RunUiActionAndObserveAsync(Func<Task> action)
    {
        try
        {
            if (Dispatcher.CheckAccess())
            {
                await action();
                return;
            }

            await Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal).Task.Unwrap();
        }
        catch (Exception exception)
        {
            Trace.WriteLine(exception);
            if (!_isExiting)
            {
                await Dispatcher.InvokeAsync(() => MessageBox.Show(
                    "The operation could not be completed.\n\n" + exception.Message,
                    "FenlaNor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning));
            }
        }
    }

    /// <summary>
    /// A repeated exit request returns at once. The tray icon goes first so no new menu actions
    /// start. AllowClose lets the final Close get past the hide-on-close handler.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        if (_isExiting)
        {
            return;
        }

        _isExiting = true;
        _mainWindow?.StopAutomaticRefresh();
        _notifyIcon?.Dispose();
        _notifyIcon = null;

        if (_mainWindow is not null)
        {
            _mainWindow.IsEnabled = false;
            _mainWindow.AllowClose = true;
        }

        // Startup must finish first so the coordinator and view model are not stopped in the
        // middle of initialization.
        await _startupTask;
        if (_coordinator is not null)
        {
            await _coordinator.StopAsync();
        }

        if (_viewModel is not null)
        {
            await _viewModel.StopAsync();
        }

        _mainWindow?.Close();
        Shutdown();
    }

    /// <summary>
    /// Also reached through Shutdown on paths where ExitApplicationAsync never ran, such as a
    /// secondary instance or a failed start.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _isExiting = true;
        _mainWindow?.StopAutomaticRefresh();
        Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Each field is nulled after disposal, so a second call does nothing more. The event is
    /// unhooked before the view model is disposed.
    /// </summary>
    public void Dispose()
    {
        _notifyIcon?.Dispose();
        _notifyIcon = null;
        _applicationIcon?.Dispose();
        _applicationIcon = null;
        _installerGuard?.Dispose();
        _installerGuard = null;
        _coordinator?.Dispose();
        _coordinator = null;
        if (_viewModel is not null)
        {
            _viewModel.MountedStateChanged -= ViewModel_MountedStateChanged;
        }

        _viewModel?.Dispose();
        _viewModel = null;
        _stateStore?.Dispose();
        _stateStore = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A single argument not starting with "--" (for example "disc.iso", resolved against the
    /// current directory) or "--mount" in any case plus a path means mount. No arguments means show
    /// the window. Anything else throws ArgumentException.
    /// </summary>
    internal static IpcMessage ParseLaunchMessage(string[] arguments)
    {
        if (arguments.Length == 1 && !arguments[0].StartsWith("--", StringComparison.Ordinal))
        {
            return IpcMessage.Mount(Path.GetFullPath(arguments[0]));
        }

        if (arguments.Length == 2 && string.Equals(arguments[0], "--mount", StringComparison.OrdinalIgnoreCase))
        {
            return IpcMessage.Mount(Path.GetFullPath(arguments[1]));
        }

        if (arguments.Length != 0)
        {
            throw new ArgumentException("Open an ISO file, or launch FenlaNor without arguments.");
        }

        return IpcMessage.Show();
    }
}
