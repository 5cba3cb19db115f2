/*
 * Shows a pause countdown that `PauseDialogViewModel` drives. A one-second timer, started once the
 * window has loaded, calls `Tick`, and every `Changed` event redraws the whole window. Continue
 * and Cancel close the window only when the view model's call returns true. `_closing` makes sure
 * the close path runs once, and that closing the window by any other route still cancels the pause
 * through the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TorviRo.UI.Pause;

namespace TorviRo.UI;

public partial class PauseDialog : Window
{
    private readonly PauseDialogViewModel _viewModel;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set by the first close, so `CloseOnce` and `OnClosing` do not stop or cancel twice.
    /// </summary>
    private bool _closing;

    public PauseDialog(PauseDialogViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => _viewModel.Tick();
        _viewModel.Changed += (_, _) => Render();
        Loaded += (_, _) =>
        {
            Render();
            // The timer starts only after the first render, so the countdown never ticks on an
            // undrawn window.
            _timer.Start();
        };
        Closing += OnClosing;
    }

    public string PauseId => _viewModel.PauseId;

    public string ExeName => _viewModel.ExeName;

    private void Render()
    {
        TitleText.Text = _viewModel.Title;
        MessageText.Text = _viewModel.Message;
        OpensText.Text = _viewModel.OpensText;
        CountdownText.Text = _viewModel.CountdownText;
        // The countdown text uses a smaller font once it has finished.
        CountdownText.FontSize = _viewModel.CountdownFinished ? 14 : 30;
        CountdownBadge.Visibility = _viewModel.IsLimitReached
            ? Visibility.Collapsed
            : Visibility.Visible;
        ContinueButton.Content = _viewModel.ContinueLabel;
        ContinueButton.Visibility = _viewModel.IsLimitReached
            ? Visibility.Collapsed
            : Visibility.Visible;
        ContinueButton.IsEnabled = _viewModel.CanContinue;
        CancelButton.Content = _viewModel.CancelLabel;
        CancelButton.IsEnabled = _viewModel.CanCancel;
        ErrorText.Text = _viewModel.Error ?? string.Empty;
        ErrorText.Visibility = _viewModel.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnContinueClick(object sender, RoutedEventArgs e)
    {
        // Stays disabled if `ContinueAsync` returns false, until a later render restores its state
        // from `CanContinue`.
        ContinueButton.IsEnabled = false;
        if (await _viewModel.ContinueAsync())
        {
            CloseOnce();
        }
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        if (await _viewModel.CancelAsync())
        {
            CloseOnce();
        }
    }

    private void CloseOnce()
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        _timer.Stop();
        Close();
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        _timer.Stop();
        // Here the window is closing without `CloseOnce`, for example from the title bar, so the
        // pause is cancelled. The close does not wait for `CancelAsync`, since the handler returns
        // at its first await.
        if (!_closing)
        {
            _closing = true;
            await _viewModel.CancelAsync();
        }
    }
}
