/*
 * Shows a non-activating strip window with a state-colored background, a shortened vertical
 * conversation name and a pending count, and turns raw mouse input into higher-level events for
 * its owner. Resting the pointer on the strip without dragging raises EntryHovered after a delay.
 * A press handed to DragGesture becomes a drag once the cursor moves far enough, and the window
 * forwards its Started, Moved and Completed events. A release without a drag counts as a click.
 * DragGesture keeps the press origin and drag state from Press through Move to Release, so moves
 * are reported only after a Press.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using selvanex.App.Docking;
using selvanex.App.Localization;

namespace selvanex.App.Windows;

public partial class DockEdgeStripWindow : Window
{
  private const int HoverDelayMs = 160;
  private const int MaxVerticalChars = 12;
  private readonly DispatcherTimer _hoverTimer;
  private readonly DragGesture _drag = new DragGesture();

  public DockEdgeStripWindow()
  {
    InitializeComponent();
    // The hover timer fires after the pointer has rested for the delay, and its Tick handler stops
    // it, so each hover raises EntryHovered once.
    _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HoverDelayMs) };
    _drag.Started += () =>
    {
      // Stopping the hover timer when a drag starts keeps a drag that began on the strip from also
      // raising EntryHovered.
      _hoverTimer.Stop();
      DragStarted?.Invoke();
    };
    _drag.Moved += (dx, dy) => DragMoved?.Invoke(dx, dy);
    _drag.Completed += () => DragCompleted?.Invoke();
    _hoverTimer.Tick += (_, _) =>
    {
      _hoverTimer.Stop();
      EntryHovered?.Invoke();
    };
    // The native handle first exists at SourceInitialized, so the extended style flags are set
    // there and not earlier in the constructor.
    SourceInitialized += (_, _) => NativeWindowEnumeration.SetExtendedStyleFlag(new WindowInteropHelper(this).Handle, NativeWindowEnumeration.WsExNoActivate | NativeWindowEnumeration.WsExToolWindow, true);
    Apply(DockEntryState.Initial);
  }

  public event Action? EntryHovered;
  public event Action? DragStarted;
  public event Action<int, int>? DragMoved;
  public event Action? DragCompleted;
  public event Action? EntryClicked;
  public event Action? EntryDoubleClicked;
  public event Action? RecognizeRequested;
  public event Action? AllMemosRequested;
  public event Action? ExitRequested;

  public void Apply(DockEntryState state)
  {
    StripBorder.Background = DockEntryColors.BrushFor(state.Kind);
    var conversationName = string.IsNullOrWhiteSpace(state.ConversationName)
      ? UiText.Get("SidebarWindow_Text_001")
      : state.ConversationName.Trim();
    // The cap applies after trimming and also to the fallback text, e.g. "Quarterly planning
    // notes" becomes "Quarterly pl" before the vertical conversion.
    if (conversationName.Length > MaxVerticalChars)
    {
      conversationName = conversationName.Substring(0, MaxVerticalChars);
    }
    ConversationNameText.Text = UiText.ToVerticalText(conversationName);
    PendingCountText.Text = state.PendingCount.ToString();
  }

  private void OnMouseEnter(object sender, MouseEventArgs e)
  {
    if (!_drag.IsDragging)
    {
      _hoverTimer.Start();
    }
  }

  private void OnMouseLeave(object sender, MouseEventArgs e)
  {
    _hoverTimer.Stop();
  }

  private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    // The second press of a double-click returns before Press, so it starts no mouse capture and
    // no drag.
    if (e.ClickCount == 2)
    {
      EntryDoubleClicked?.Invoke();
      e.Handled = true;
      return;
    }
    _drag.Press(StripBorder);
  }

  private void OnMouseMove(object sender, MouseEventArgs e) => _drag.Move(e);

  private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
  {
    // Only a release that never crossed the drag threshold and has a click count of 1 raises
    // EntryClicked.
    if (!_drag.Release(StripBorder) && e.ClickCount == 1)
    {
      EntryClicked?.Invoke();
    }
  }

  private void OnRecognizeClick(object sender, RoutedEventArgs e) => RecognizeRequested?.Invoke();
  private void OnAllMemosClick(object sender, RoutedEventArgs e) => AllMemosRequested?.Invoke();
  private void OnExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
}

internal sealed class DragGesture
{
  /// <summary>
  /// The threshold is in screen pixels on either axis, e.g. an offset of (3,3) stays a press, while
  /// (4,0) starts a drag.
  /// </summary>
  public const int ThresholdPx = 4;
  public event Action<int, int>? Moved;
  public event Action? Started;
  public event Action? Completed;
  public bool IsDragging { get; private set; }
  private System.Drawing.Point _origin;
  private bool _pressed;

  public void Press(UIElement source)
  {
    _pressed = true;
    IsDragging = false;
    // The cursor position is in screen coordinates, so offsets do not depend on where the window
    // itself is.
    _origin = System.Windows.Forms.Cursor.Position;
    source.CaptureMouse();
  }

  public void Move(MouseEventArgs e)
  {
    if (!_pressed || e.LeftButton != MouseButtonState.Pressed) return;
    var position = System.Windows.Forms.Cursor.Position;
    var dx = position.X - _origin.X;
    var dy = position.Y - _origin.Y;
    if (!IsDragging && Math.Abs(dx) < ThresholdPx && Math.Abs(dy) < ThresholdPx) return;
    if (!IsDragging)
    {
      IsDragging = true;
      Started?.Invoke();
    }
    // The offsets are cumulative from the press origin, not per-move steps, e.g. moving to +5 and
    // then +9 reports 5 and then 9.
    Moved?.Invoke(dx, dy);
  }

  public bool Release(UIElement source)
  {
    // Release always clears the press state and the capture, and it raises Completed only for a
    // gesture that became a drag.
    var wasDragging = IsDragging;
    _pressed = false;
    IsDragging = false;
    source.ReleaseMouseCapture();
    if (wasDragging) Completed?.Invoke();
    return wasDragging;
  }
}
