/*
 * Shows a draggable, translucent flight strip whose layout, scale and background come from
 * normalized preferences, and keeps it inside the desktop work area. In compact mode a window hook
 * stops client-area clicks from activating it. Presses on bare panel surface drag the window. The
 * next-leg button instead runs Begin, Track and Finish over a captured mouse, and raises
 * NextLegRequested only if the navigation state still matches the one seen at press time.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CalveNex.NavCue.App;

/// <summary>Translucent flight strip; in compact mode mouse clicks do not activate it.</summary>
public partial class NavigationOverlayWindow : Window
{
    public static readonly DependencyProperty PresentationModeProperty =
        DependencyProperty.Register(
            nameof(PresentationMode), typeof(FlightStripMode), typeof(NavigationOverlayWindow),
            new PropertyMetadata(FlightStripMode.Compact));

    /// <summary>Set from the normalized preferences.</summary>
    public FlightStripMode PresentationMode
    {
        get => (FlightStripMode)GetValue(PresentationModeProperty);
        private set => SetValue(PresentationModeProperty, value);
    }

    /// <summary>
    /// Guards KeepInsideWorkArea until the native handle exists.
    /// </summary>
    private bool _sourceInitialized;
    private HwndSource? _windowSource;
    /// <summary>
    /// State captured when a next-leg press begins; null means no press is pending.
    /// </summary>
    private LiveNavigationDisplayState? _nextLegPress;
    private Point _nextLegPressPosition;

    internal event Action<NavigationOverlayWindow, LiveNavigationDisplayState>? NextLegRequested;

    public NavigationOverlayWindow()
    {
        InitializeComponent();
        ApplyPreferences(FlightStripPreferences.Default);
        SizeChanged += (_, _) => KeepInsideWorkArea();
        // A new data context cancels a pending press unless it can still select the next leg with
        // the same leg selection as the captured state.
        OverlayPanel.DataContextChanged += (_, e) =>
        {
            var previousState = _nextLegPress;
            if (previousState == null)
            {
                return;
            }

            if (e.NewValue is not LiveNavigationDisplayState newState
                || !newState.CanSelectNextLeg
                || !newState.HasSameLegSelection(previousState))
            {
                CancelNextLegPress();
            }
        };
        // Disabling, hiding or losing capture of the button abandons the press, so a later release
        // cannot fire a stale request.
        NextLegButton.IsEnabledChanged += (_, _) => CancelNextLegPress();
        NextLegButton.IsVisibleChanged += (_, _) => CancelNextLegPress();
        NextLegButton.LostMouseCapture += (_, _) => CancelNextLegPress();
    }

    /// <summary>Normalizes and applies the display preferences.</summary>
    public void ApplyPreferences(FlightStripPreferences preferences)
    {
        preferences = preferences.Normalize();
        PresentationMode = preferences.Mode;
        var ultraMinimal = preferences.Mode == FlightStripMode.UltraMinimal;
        // Ultra-minimal mode collapses the next-course column to zero width and shrinks the symbol
        // from 40 to 28.
        NextCourseColumn.Width = ultraMinimal ? new GridLength(0) : GridLength.Auto;
        StripSymbol.Width = StripSymbol.Height = ultraMinimal ? 28 : 40;
        StripScale.ScaleX = StripScale.ScaleY = preferences.ScalePercent / 100d;
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        // Maps the percent onto 0-255: 50 gives 127.5, which Math.Round's default to-even rounding
        // turns into alpha 128.
        var alpha = (byte)Math.Round(preferences.BackgroundOpacityPercent * 255 / 100d);
        OverlayPanel.Background = new SolidColorBrush(Color.FromArgb(alpha, 0, 21, 34));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            _windowSource = source;
            // The hook needs the HwndSource, which exists only from this point on.
            source.AddHook(HandleMouseActivation);
        }

        _sourceInitialized = true;
        var work = SystemParameters.WorkArea;
        Left = work.Left + 24;
        Top = work.Top + 24;
    }

    protected override void OnClosed(EventArgs e)
    {
        CancelNextLegPress();
        if (_windowSource is { IsDisposed: false })
        {
            _windowSource.RemoveHook(HandleMouseActivation);
        }
        _windowSource = null;
        base.OnClosed(e);
    }

    private IntPtr HandleMouseActivation(
        IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;
        const int HTCLIENT = 1;
        // Client-area hits (low word of lParam) in compact mode get MA_NOACTIVATE, so focus stays
        // with the other app. The tuple sets handled to true as a side effect, then yields its
        // second item.
        return message == WM_MOUSEACTIVATE && PresentationMode == FlightStripMode.Compact
            && (lParam.ToInt64() & 0xffff) == HTCLIENT
            ? (handled = true, (IntPtr)MA_NOACTIVATE).Item2
            : IntPtr.Zero;
    }

    private void KeepInsideWorkArea()
    {
        if (!_sourceInitialized) return;
        var work = SystemParameters.WorkArea;
        // Math.Max keeps the upper bound at or above the lower one, as Math.Clamp requires. A
        // 1200-wide window on a 1000-wide area starting at 0 gets max(0, -200) = 0 and is pinned
        // to the left edge.
        Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - ActualWidth));
        Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - ActualHeight));
    }

    private void OverlayPanel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left
            || e.LeftButton != MouseButtonState.Pressed
            || !IsDragSurface(e.OriginalSource as DependencyObject))
        {
            return;
        }

        e.Handled = true;
        DragMove();
    }

    private bool IsDragSurface(DependencyObject? source)
    {
        // Walks up from the clicked element. A button or the next-leg action means no drag,
        // reaching the panel means drag, and running out of parents means the element lies outside
        // the panel.
        while (source != null)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase || source == NextLegAction)
            {
                return false;
            }
            if (source == OverlayPanel)
            {
                return true;
            }

            // Content elements have no visual parent, so their content or logical parent is used
            // instead.
            source = source switch
            {
                Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(source),
                ContentElement content => ContentOperations.GetParent(content) ?? (content as FrameworkContentElement)?.Parent,
                _ => null
            };
        }

        return false;
    }

    private void NextLeg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled even when ignored, so the button's own click logic never runs.
        e.Handled = true;
        // Stylus-promoted events are skipped; only a real mouse starts a press.
        if (e.StylusDevice != null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Capture keeps move and up events arriving after the pointer leaves the button. If
        // capture fails, the press just begun is cancelled.
        if (BeginNextLegPress(e.GetPosition(NextLegButton), e.ClickCount)
            && !NextLegButton.CaptureMouse())
        {
            CancelNextLegPress();
        }
    }

    private void NextLeg_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        TrackNextLegPress(e.GetPosition(NextLegButton));
    }

    private void NextLeg_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (NextLegButton.IsMouseCaptured && e.StylusDevice == null && e.LeftButton == MouseButtonState.Released)
        {
            FinishNextLegPress(e.GetPosition(NextLegButton));
            return;
        }

        CancelNextLegPress();
    }

    internal bool BeginNextLegPress(Point position, int clickCount)
    {
        // Rejects a press while one is pending, double clicks, non-compact modes, an unusable
        // button, points outside it, and states that cannot select the next leg.
        if (_nextLegPress != null
            || clickCount != 1
            || PresentationMode != FlightStripMode.Compact
            || !NextLegButton.IsVisible
            || !NextLegButton.IsEnabled
            || !NextLegContains(position)
            || OverlayPanel.DataContext is not LiveNavigationDisplayState state
            || !state.CanSelectNextLeg)
        {
            return false;
        }

        _nextLegPress = state;
        _nextLegPressPosition = position;
        return true;
    }

    internal void TrackNextLegPress(Point position)
    {
        // Leaving the button, or moving at least the system drag distance on either axis, cancels
        // the press.
        if (_nextLegPress != null
            && (!NextLegContains(position)
                || Math.Abs(position.X - _nextLegPressPosition.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(position.Y - _nextLegPressPosition.Y) >= SystemParameters.MinimumVerticalDragDistance))
        {
            CancelNextLegPress();
        }
    }

    internal void FinishNextLegPress(Point position)
    {
        // Tracking first cancels a release that drifted too far before the state is read. The
        // state is copied before cancelling because cancelling clears the field.
        TrackNextLegPress(position);
        var state = _nextLegPress;
        CancelNextLegPress();
        // These checks are repeated at release, since the mode, the button or the data context may
        // have changed while the button was held.
        if (state == null
            || PresentationMode != FlightStripMode.Compact
            || !NextLegButton.IsVisible
            || !NextLegButton.IsEnabled
            || OverlayPanel.DataContext is not LiveNavigationDisplayState current
            || !current.CanSelectNextLeg
            || !current.HasSameLegSelection(state))
        {
            return;
        }

        NextLegRequested?.Invoke(this, state);
    }

    /// <summary>
    /// Uses the button's own coordinates, because every position here is taken relative to
    /// NextLegButton.
    /// </summary>
    private bool NextLegContains(Point position) =>
        new Rect(NextLegButton.RenderSize).Contains(position);

    private void CancelNextLegPress()
    {
        _nextLegPress = null;
        if (NextLegButton.IsMouseCaptured)
        {
            NextLegButton.ReleaseMouseCapture();
        }
    }

    private void CloseOverlay_Click(object sender, RoutedEventArgs e) => Close();
}
