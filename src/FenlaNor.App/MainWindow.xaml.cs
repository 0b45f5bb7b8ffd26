/*
 * Main window bound to MainViewModel. Buttons, drag and drop and the file picker call the view
 * model through RunWindowActionAsync, which shows failures in a message box. A 500 ms
 * DispatcherTimer debounces automatic refreshes triggered by window activation and two window
 * messages, and only does so after EnableAutomaticRefresh has been called. Closing only hides the
 * window unless AllowClose is set, while Ctrl+Q and the Exit button raise ExitRequested for the
 * owner to act on. After the native handle exists, a DWM dark mode and, on newer builds, a
 * backdrop are applied.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FenlaNor.App.Infrastructure;
using FenlaNor.App.ViewModels;
using FenlaNor.Core.Models;

namespace FenlaNor.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Every trigger restarts the timer, so a burst of triggers within 500 ms yields one refresh.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    private HwndSource? _windowSource;
    /// <summary>
    /// False until App calls EnableAutomaticRefresh after initialization; StopAutomaticRefresh
    /// clears it again.
    /// </summary>
    private bool _automaticRefreshEnabled;
    /// <summary>
    /// Prevents a second picker while one is open, for example one from the tray and one from the
    /// Mount button.
    /// </summary>
    private bool _pickerOpen;

    public event EventHandler? ExitRequested;
    public bool AllowClose { get; set; }

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        // Set before InitializeComponent so bindings created while the XAML loads already see the
        // view model.
        DataContext = viewModel;
        InitializeComponent();

        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _refreshTimer.Tick += RefreshTimer_Tick;
        Activated += (_, _) => ScheduleRefresh();
        // The preview event sees Ctrl+Q before focused controls. Modifiers must be exactly
        // Control, so Ctrl+Shift+Q is ignored.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                ExitRequested?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    /// <summary>
    /// The window handle exists only from this point on, so the message hook and DWM calls cannot
    /// go in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(WindowMessage);
        ApplyGlassBackdrop();
    }

    /// <summary>
    /// The darkMode attribute is set on every build. From 10.0.22621 the method also requests the
    /// backdrop material and extends the frame over the whole client area using margins of -1. Only
    /// if both calls return 0 does the composition background become transparent and take the glass
    /// tint brush; otherwise the default background stays.
    /// </summary>
    private void ApplyGlassBackdrop()
    {
        if (_windowSource?.CompositionTarget is null)
        {
            return;
        }

        var handle = _windowSource.Handle;
        var darkMode = 1;
        NativeMethods.DwmSetWindowAttribute(handle, 20, ref darkMode, sizeof(int));

        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
        {
            return;
        }

        var material = 3;
        var margins = new NativeMethods.Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        var backdropResult = NativeMethods.DwmSetWindowAttribute(
            handle,
            38,
            ref material,
            sizeof(int));
        var frameResult = NativeMethods.DwmExtendFrameIntoClientArea(handle, ref margins);
        if (backdropResult != 0 || frameResult != 0)
        {
            return;
        }

        _windowSource.CompositionTarget.BackgroundColor = Colors.Transparent;
        Background = (Brush)FindResource("GlassWindowTintBrush");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer and removing both handlers keeps ticks and window messages from
        // reaching a closed window.
        StopAutomaticRefresh();
        _refreshTimer.Tick -= RefreshTimer_Tick;
        _windowSource?.RemoveHook(WindowMessage);
        base.OnClosed(e);
    }

    public void EnableAutomaticRefresh()
    {
        _automaticRefreshEnabled = true;
    }

    public void StopAutomaticRefresh()
    {
        _automaticRefreshEnabled = false;
        _refreshTimer.Stop();
    }

    /// <summary>
    /// The hook only observes: it schedules a refresh for either message and never sets handled, so
    /// default processing continues.
    /// </summary>
    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message is 0x0219 or 0x0218)
        {
            ScheduleRefresh();
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Does nothing before initialization, after a stop, or while the view model rejects
    /// operations.
    /// </summary>
    private void ScheduleRefresh()
    {
        if (!_automaticRefreshEnabled || !_viewModel.CanAcceptOperations)
        {
            return;
        }

        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    private async void RefreshTimer_Tick(object? _, EventArgs __)
    {
        // Stopped at once so each tick acts as a one-shot.
        _refreshTimer.Stop();
        if (!_automaticRefreshEnabled || !_viewModel.CanAcceptOperations)
        {
            return;
        }

        // A busy view model postpones the refresh by another 500 ms instead of dropping it.
        if (_viewModel.IsBusy)
        {
            ScheduleRefresh();
            return;
        }

        // Passes true, unlike the Refresh button, which uses the parameter's default.
        await RunWindowActionAsync(() => _viewModel.RefreshAsync(true));
    }

    /// <summary>
    /// Cancellation is swallowed silently; any other exception is logged and shown as a warning.
    /// </summary>
    private static async Task RunWindowActionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Trace.WriteLine(exception);
            MessageBox.Show(exception.Message, "FenlaNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void ShowAndActivate()
    {
        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    /// <summary>
    /// Returns without a dialog if one is already open or operations are rejected; cancelling the
    /// dialog mounts nothing. The finally block resets the flag even when the mount throws, and the
    /// exception then propagates to the caller.
    /// </summary>
    public async Task PickAndMountAsync()
    {
        if (_pickerOpen || !_viewModel.CanAcceptOperations)
        {
            return;
        }

        _pickerOpen = true;
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Choose an ISO to mount",
                Filter = "ISO images (*.iso)|*.iso",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) == true)
            {
                await _viewModel.MountAsync(dialog.FileName);
            }
        }
        finally
        {
            _pickerOpen = false;
        }
    }

    private async void MountButton_Click(object sender, RoutedEventArgs e)
    {
        await RunWindowActionAsync(PickAndMountAsync);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RunWindowActionAsync(() => _viewModel.RefreshAsync());
    }

    private async void EjectButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons carry their item in Tag; elements whose Tag is not a MountedIso are ignored
        // here.
        if (sender is FrameworkElement { Tag: MountedIso image })
        {
            await RunWindowActionAsync(() => _viewModel.EjectAsync(image));
        }
    }

    private async void RecentIsoButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string imagePath })
        {
            await RunWindowActionAsync(() => _viewModel.MountAsync(imagePath));
        }
    }

    private async void ClearRecentButton_Click(object sender, RoutedEventArgs e)
    {
        await RunWindowActionAsync(() => _viewModel.ClearRecentAsync());
    }

    private void ExplorerActionButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ToggleExplorerAction();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Shows the copy cursor only for exactly one dropped file with an .iso extension, in any
        // case.
        e.Effects = TryGetSingleIsoPath(e.Data, out _) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (TryGetSingleIsoPath(e.Data, out var imagePath) && imagePath is not null)
        {
            await RunWindowActionAsync(() => _viewModel.MountAsync(imagePath));
        }
    }

    /// <summary>
    /// Without AllowClose, closing just hides the window and the app stays in the tray.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (AllowClose)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns false for non-file data or for several files. With a single file, imagePath is set
    /// even when the result is false: "a.ISO" gives true, while "a.img" gives false with imagePath
    /// still set.
    /// </summary>
    private static bool TryGetSingleIsoPath(IDataObject data, out string? imagePath)
    {
        imagePath = null;
        if (!data.GetDataPresent(DataFormats.FileDrop) ||
            data.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } files)
        {
            return false;
        }

        imagePath = files[0];
        return string.Equals(Path.GetExtension(imagePath), ".iso", StringComparison.OrdinalIgnoreCase);
    }
}
