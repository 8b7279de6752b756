/*
 * Drives a screen recorder window through the states Ready, Starting, Recording, Saving and Saved,
 * with one button that starts or stops depending on the current state. Start and stop run the
 * blocking native calls on worker threads and then update the UI. A 200 ms timer shows the elapsed
 * time and stops the UI when the native engine ends a recording by itself. Closing the window
 * during a recording first saves it and then closes through a shared flag.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ScreenRecorder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only Ready, Recording and Saved let the button act, so a second click cannot start or stop
    /// again while a native call is still running.
    /// </summary>
    private enum UiState { Ready, Starting, Recording, Saving, Saved }

    private static readonly string OutputFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos", "ScreenRecordings");

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly Stopwatch _stopwatch = new();

    private UiState _state = UiState.Ready;
    private string _currentFile = "";
    /// <summary>
    /// Set when a close was put off until saving ends, so StopAsync closes the window once it
    /// finishes.
    /// </summary>
    private bool _closeWhenSaved;

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += Timer_Tick;
    }

    private void SetState(UiState state)
    {
        _state = state;
        MainButton.Content  = state == UiState.Recording ? "Stop" : "Record";
        MainButton.IsEnabled = state is UiState.Ready or UiState.Recording or UiState.Saved;
        StatusText.Text = state switch
        {
            UiState.Recording => "Recording",
            UiState.Saving    => "Saving",
            UiState.Saved     => "Saved",
            _                 => "Ready"
        };
    }

    private async void MainButton_Click(object sender, RoutedEventArgs e)
    {
        if (_state == UiState.Recording)
            await StopAsync();
        else if (_state is UiState.Ready or UiState.Saved)
            await StartAsync();
    }

    private async Task StartAsync()
    {
        SetState(UiState.Starting);
        DurationText.Text = "00:00";

        // Both results start out as failure, so an exception and a false return from the native
        // start share one error path.
        bool started = false;
        string error = "";

        try
        {
            Directory.CreateDirectory(OutputFolder);
            _currentFile = Path.Combine(OutputFolder, $"ScreenRecording_{DateTime.Now:yyyyMMdd_HHmmss}.mp4");
            // The path is copied to a local so the worker-thread lambda does not depend on the
            // field.
            var file = _currentFile;
            started = await Task.Run(() => NativeRecorder.StartRecording(file));
            if (!started) error = NativeRecorder.GetLastErrorMessage();
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        if (!started)
        {
            SetState(UiState.Ready);
            ShowError("Recording could not start.", error);
            return;
        }

        _stopwatch.Restart();
        _timer.Start();
        SetState(UiState.Recording);
    }

    private async Task StopAsync()
    {
        _timer.Stop();
        _stopwatch.Stop();
        // Going to Saving before the native stop disables the button and blocks the timer's own
        // stop check, so StopAsync cannot run twice.
        SetState(UiState.Saving);

        var ok = await Task.Run(NativeRecorder.StopRecording);

        // Saved needs the native stop to succeed and the output file to exist.
        if (ok && File.Exists(_currentFile))
            SetState(UiState.Saved);
        else
        {
            SetState(UiState.Ready);
            ShowError("The recording could not be saved.", NativeRecorder.GetLastErrorMessage());
        }

        // This runs after both success and failure, so a deferred close happens either way; on the
        // second Closing the state is Saved or Ready and nothing is cancelled.
        if (_closeWhenSaved)
            Close();
    }

    private async void Timer_Tick(object sender, EventArgs e)
    {
        // For example, 75 seconds shows as 01:15 and 3725 seconds shows as 1:02:05.
        DurationText.Text = _stopwatch.Elapsed.ToString(
            _stopwatch.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

        // If the native engine stopped on its own, reflect it in the UI.
        if (_state == UiState.Recording && !NativeRecorder.IsRecording())
            await StopAsync();
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(OutputFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{OutputFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError("The folder could not be opened.", ex.Message);
        }
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        // Ready and Saved fall through and close normally.
        switch (_state)
        {
            case UiState.Starting:
                e.Cancel = true;
                break;

            // The close is cancelled here and repeated by StopAsync after saving.
            case UiState.Recording:
                e.Cancel = true;
                _closeWhenSaved = true;
                await StopAsync();
                break;

            // On Yes the close goes ahead now, and the flag is cleared so that the pending
            // StopAsync does not call Close a second time.
            case UiState.Saving:
                var r = MessageBox.Show(this,
                    "The recording is still being saved. If you close now it may be lost.\n\nClose anyway?",
                    "BELDANIX-Rec", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (r != MessageBoxResult.Yes)
                    e.Cancel = true;
                else
                    _closeWhenSaved = false;
                break;
        }
    }

    private void ShowError(string message, string detail)
    {
        // An empty or whitespace-only detail leaves only the short message.
        var text = string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail;
        MessageBox.Show(this, text, "BELDANIX-Rec", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
