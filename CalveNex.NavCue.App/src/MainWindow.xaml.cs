/*
 * Connects the window's buttons and menus to a LiveNavigationController and keeps an optional
 * flight-strip window in step with it. Controller state arrives through StateChanged, and
 * ShowState makes it the DataContext of both windows. A plan import runs through the loader and
 * the folder policy, and only a successful import replaces the controller's plan. Strip
 * preferences are loaded once, changed from the menus, normalized, saved and applied to the strip.
 * Closing waits for the controller to shut down first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalveNex.NavCue.App;

/// <summary>Loads a plan, connects to FSUIPC7 and shows the live state; owns the flight strip.</summary>
public partial class MainWindow : Window
{
    private readonly LiveNavigationController _controller;
    private readonly PlanPreviewLoader _loader = new();
    private readonly PlanPickerFolderPolicy _folders = new();
    private readonly FlightStripPreferenceStore _store = new();
    /// <summary>
    /// Every change goes through SetPreferences, so the saved file, the open strip and the menu
    /// checks stay in agreement.
    /// </summary>
    private FlightStripPreferences _preferences;
    /// <summary>
    /// Null while no strip is open. The Closed handler clears it, so the next ShowStrip_Click
    /// builds a new window.
    /// </summary>
    private NavigationOverlayWindow? _strip;
    /// <summary>
    /// Set once shutdown has run, so the Close() issued from OnClosing is let through instead of
    /// being cancelled again.
    /// </summary>
    private bool _shutDown;

    public MainWindow()
    {
        InitializeComponent();
        // Loaded before the menus are built, so CheckStripMenu at the end can check the stored
        // values.
        _preferences = _store.Load();
        // Refreshes are scheduled on this window's dispatcher, so StateChanged arrives on the UI
        // thread.
        _controller = new LiveNavigationController(action => Dispatcher.BeginInvoke(action));
        _controller.StateChanged += ShowState;
        // Gives the window a DataContext before any StateChanged arrives.
        ShowState(_controller.State);
        // Builds 17 items from 20 to 100 in steps of 5. The lambda reads _preferences when the
        // item is clicked, so the mode and scale chosen by then are kept.
        for (var percent = 20; percent <= 100; percent += 5)
            OpacityMenu.Items.Add(StripMenuItem($"{percent} %", percent,
                value => _preferences with { BackgroundOpacityPercent = value }));
        // Builds 11 items from 70 to 120 in steps of 5.
        for (var percent = 70; percent <= 120; percent += 5)
            ScaleMenu.Items.Add(StripMenuItem($"{percent} %", percent,
                value => _preferences with { ScalePercent = value }));
        CheckStripMenu();
    }

    private void ShowState(LiveNavigationDisplayState state)
    {
        DataContext = state;
        if (_strip is not null) _strip.DataContext = state;
    }

    private void OpenPln_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Flight plans (*.pln)|*.pln" };
        // Sets the initial folder only when the policy returns one; otherwise the dialog keeps its
        // own default.
        if (_folders.GetInitialDirectory() is { } directory) dialog.InitialDirectory = directory;
        // ShowDialog returns bool?, so a cancelled or dismissed dialog leaves the current preview
        // and plan untouched.
        if (dialog.ShowDialog(this) != true) return;
        var imported = _loader.Import(dialog.FileName);
        // The policy is told the outcome either way. Only a successful import makes the file's
        // folder the next initial directory.
        _folders.CompleteImport(dialog.FileName, imported);
        MessageText.Text = _loader.ImportError ?? string.Empty;
        // On failure the earlier preview panel and controller plan stay as they were.
        if (!imported || _loader.Preview is not { } preview) return;
        PreviewPanel.DataContext = preview;
        Run(() => _controller.ReplacePlanAsync(preview.FlightPlan));
    }

    private void Connect_Click(object sender, RoutedEventArgs e) => Run(_controller.ConnectAsync);

    private void Disconnect_Click(object sender, RoutedEventArgs e) => Run(_controller.DisconnectAsync);

    private void PreviousLeg_Click(object sender, RoutedEventArgs e) => Run(_controller.SelectPreviousLegAsync);

    private void NextLeg_Click(object sender, RoutedEventArgs e) => Run(_controller.SelectNextLegAsync);

    /// <summary>The controller shows its own failures in the state; anything it throws is shown here.</summary>
    private async void Run(Func<Task> operation)
    {
        try
        {
            // Cleared before each operation, so an older failure message disappears on the next
            // action.
            MessageText.Text = string.Empty;
            await operation();
        }
        catch (Exception exception)
        {
            MessageText.Text = exception.Message;
        }
    }

    private void ShowStrip_Click(object sender, RoutedEventArgs e)
    {
        if (_strip is null)
        {
            // Starts with the current state, so the strip shows data without waiting for the next
            // change.
            _strip = new NavigationOverlayWindow { DataContext = DataContext };
            _strip.ApplyPreferences(_preferences);
            _strip.NextLegRequested += (_, pressed) => Run(() => _controller.SelectNextLegAsync(pressed));
            // A WPF window cannot be shown again after it closes, so the reference is dropped
            // here.
            _strip.Closed += (_, _) => _strip = null;
        }
        _strip.Show();
    }

    private void Compact_Click(object sender, RoutedEventArgs e) =>
        SetPreferences(_preferences with { Mode = FlightStripMode.Compact });

    private void UltraMinimal_Click(object sender, RoutedEventArgs e) =>
        SetPreferences(_preferences with { Mode = FlightStripMode.UltraMinimal });

    private MenuItem StripMenuItem(string header, int value, Func<int, FlightStripPreferences> change)
    {
        var item = new MenuItem { Header = header, Tag = value };
        // Each item keeps its own value; change builds the new preferences from whatever is
        // current at click time.
        item.Click += (_, _) => SetPreferences(change(value));
        return item;
    }

    private void SetPreferences(FlightStripPreferences preferences)
    {
        // Normalize can replace out-of-range values. An opacity of 10 comes back as the full
        // defaults.
        _preferences = preferences.Normalize();
        _store.Save(_preferences);
        _strip?.ApplyPreferences(_preferences);
        CheckStripMenu();
    }

    private void CheckStripMenu()
    {
        CompactMenuItem.IsChecked = _preferences.Mode == FlightStripMode.Compact;
        UltraMinimalMenuItem.IsChecked = _preferences.Mode == FlightStripMode.UltraMinimal;
        // Every item carries an int Tag from StripMenuItem. A stored value that is not on the
        // 5-step grid leaves no item checked.
        foreach (MenuItem item in OpacityMenu.Items)
            item.IsChecked = (int)item.Tag == _preferences.BackgroundOpacityPercent;
        foreach (MenuItem item in ScaleMenu.Items)
            item.IsChecked = (int)item.Tag == _preferences.ScalePercent;
    }

    /// <summary>
    /// The first close is held until the controller has shut down its connection, then the window
    /// closes for real.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutDown) return;
        // The first close is always cancelled here, because the window must stay open while the
        // async shutdown runs.
        e.Cancel = true;
        // The strip is closed first, so it does not outlive the main window.
        _strip?.Close();
        try
        {
            await _controller.ShutdownAsync();
        }
        catch (Exception)
        {
            // Cleanup that cannot be confirmed does not keep the window open.
        }
        // A second close request during the await also ends up here. Whichever call finishes
        // second sees the flag and does not call Close again.
        if (_shutDown) return;
        _shutDown = true;
        Close();
    }
}
