/*
 * Manages the settings and diagnostics sub-views, which are created on first use, along with the
 * recognition drawer, where the target window's name is recognized or typed and bound, and the
 * header drag and navigation buttons. Drawer actions run through `RunDrawerActionAsync`, which
 * blocks overlapping actions with `_drawerActionRunning`, shows the returned string as the drawer
 * status and refreshes the header and panels afterwards. `UpdateDrawerState` keeps the name box in
 * step with the binding or the latest OCR text. It uses `_lastSyncedOcrText` and
 * `_drawerShowsBindingName` to remember what it last wrote, so text entered by hand is not
 * replaced without cause.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using selvanex.App.Sessions;

namespace selvanex.App.Windows;

/// <summary>SidebarWindow 的子面板 / 识别抽屉 / 页眉与导航分部类。</summary>
public partial class SidebarWindow
{
    private SettingsPanelView EnsureSettingsView()
    {
        // The view is created once, cached in `_settingsView` and returned on every later call.
        if (_settingsView == null)
        {
            _settingsView = new SettingsPanelView(_controller, false);
            // The close request is queued on the dispatcher instead of run inside the event, and
            // it switches back to the to-do panel.
            _settingsView.CloseRequested += () => Dispatcher.BeginInvoke(() =>
            { _panel = SidebarPanel.Todos; ApplyPanel(); });
            SettingsPanelHost.Content = _settingsView;
        }
        return _settingsView;
    }

    private DiagnosticsPanelView EnsureDiagnosticsView()
    {
        if (_diagnosticsView == null)
        {
            _diagnosticsView = new DiagnosticsPanelView(_controller);
            DiagnosticsPanelHost.Content = _diagnosticsView;
        }
        return _diagnosticsView;
    }

    // ---------------- 识别抽屉 ----------------

    private void UpdateDrawerState()
    {
        RecognitionDrawer.Visibility = _drawerOpen ? Visibility.Visible : Visibility.Collapsed;
        // The drawer button is rotated 180 degrees about its centre while the drawer is open.
        RecognitionDrawerButton.RenderTransformOrigin = new Point(0.5, 0.5);
        RecognitionDrawerButton.RenderTransform = new RotateTransform(_drawerOpen ? 180 : 0);
        // Updating the fingerprint needs an existing binding.
        UpdateFingerprintButton.IsEnabled = _controller.CurrentBinding != null;

        // 仅在无输入焦点时同步输入框，不覆盖用户正在编辑的内容。
        if (DrawerNameBox.IsKeyboardFocusWithin) return;
        string ocrName = _controller.Current.LastOcrText ?? string.Empty;
        SessionBinding binding = _controller.CurrentBinding;
        // While a binding exists, the box shows its display name and the current OCR text is
        // recorded as already synced. `_drawerShowsBindingName` makes the box switch to OCR text
        // once the binding is gone.
        if (binding != null)
        {
            if (!string.Equals(DrawerNameBox.Text, binding.DisplayName, StringComparison.Ordinal))
                DrawerNameBox.Text = binding.DisplayName;
            _lastSyncedOcrText = ocrName;
            _drawerShowsBindingName = true;
            return;
        }
        // Without a binding, the box is overwritten only if it last showed the binding name or the
        // OCR text has changed since the last sync. For example, with "A" synced and "B" typed
        // into the box, a refresh while OCR still reads "A" keeps "B", but OCR text "C" replaces
        // it.
        if (_drawerShowsBindingName || !string.Equals(ocrName, _lastSyncedOcrText, StringComparison.Ordinal))
        {
            DrawerNameBox.Text = ocrName;
            _lastSyncedOcrText = ocrName;
            _drawerShowsBindingName = false;
        }
    }

    private void OnRecognitionDrawerClick(object sender, RoutedEventArgs e)
    {
        _drawerOpen = !_drawerOpen;
        // The box is prefilled only when the drawer opens with a blank box, first from the binding
        // name and then from the last OCR text.
        if (_drawerOpen && string.IsNullOrWhiteSpace(DrawerNameBox.Text))
            DrawerNameBox.Text = _controller.CurrentBinding?.DisplayName ?? _controller.Current.LastOcrText ?? string.Empty;
        UpdateDrawerState();
    }

    private async void OnRecognizeNameClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(RecognizeButton, async () =>
        {
            (string name, string problem) = await _controller.RecognizeTitleNameAsync();
            if (string.IsNullOrWhiteSpace(name))
                return problem ?? "未识别到会话名称，请手动输入后点“绑定”。";
            DrawerNameBox.Text = name;
            // A non-null string from BindCurrentAsync is shown as the status; null yields the
            // success text with the name.
            return await _controller.BindCurrentAsync(name) ?? "识别并已绑定：" + name;
        });
    }

    private async void OnAltARecognizeClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(AltARecognizeButton, async () =>
        {
            (string name, string problem) = await _controller.RecognizeTitleViaAltAAsync(ShowDrawerStatus);
            if (!string.IsNullOrWhiteSpace(name))
            {
                DrawerNameBox.Text = name;
                return await _controller.BindCurrentAsync(name) ?? "Alt+A 识别并已绑定：" + name;
            }
            return problem ?? "Alt+A 识别未获取到群名。";
        });
    }

    private async void OnBindClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(BindButton, async () =>
        {
            // The name comes from the first available source, each trimmed: the typed text, then
            // the last OCR text, then a fresh title recognition.
            string name = DrawerNameBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
                name = _controller.Current.LastOcrText?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                (string recognized, string problem) = await _controller.RecognizeTitleNameAsync();
                if (string.IsNullOrWhiteSpace(recognized))
                    return problem ?? "未识别到会话名称，请手动输入后点“绑定”。";
                name = recognized.Trim();
            }
            DrawerNameBox.Text = name;
            return await _controller.BindCurrentAsync(name) ?? "已绑定：" + name;
        });
    }

    /// <summary>
    /// The name box is prepared and the drawer opened so the status is visible, then OnBindClick
    /// runs without being awaited.
    /// </summary>
    private void OnBindRecognizedClick(object sender, RoutedEventArgs e)
    {
        string name = DrawerNameBox.Text?.Trim();
        if (string.IsNullOrEmpty(name)) name = _controller.Current.LastOcrText?.Trim();
        if (!string.IsNullOrEmpty(name)) DrawerNameBox.Text = name;
        _drawerOpen = true;
        UpdateDrawerState();
        OnBindClick(sender, e);
    }

    private async void OnUpdateFingerprintClick(object sender, RoutedEventArgs e)
    {
        await RunDrawerActionAsync(UpdateFingerprintButton, async () =>
            await _controller.UpdateFingerprintAsync() ?? "指纹样本已更新。");
    }

    private void OnDrawerNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter binds like the button; the guard in RunDrawerActionAsync ignores it while
            // another drawer action runs.
            OnBindClick(sender, e);
        }
    }

    private async Task RunDrawerActionAsync(Button button, Func<Task<string>> action)
    {
        // The button is disabled while the action runs, and no other drawer action starts (Enter in
        // the name box included) until it ends; both are reset in finally.
        if (_drawerActionRunning) return;
        _drawerActionRunning = true;
        button.IsEnabled = false;
        try { ShowDrawerStatus(await action()); }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("识别抽屉操作失败", ex);
            ShowDrawerStatus("操作失败：" + ex.Message);
        }
        finally
        {
            _drawerActionRunning = false;
            button.IsEnabled = true;
            // The header and panels refresh after every attempt, including failures, because
            // binding changes the header status and hint card.
            RefreshHeaderAndPanels();
        }
    }

    private void ShowDrawerStatus(string text)
    {
        DrawerStatusText.Text = text;
        DrawerStatusText.Visibility = Visibility.Visible;
    }

    // ---------------- 页眉 / 导航 ----------------

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a header drag; the gesture's events are forwarded by the
        // constructor as this window's drag events.
        if (e.ChangedButton == MouseButton.Left && sender is UIElement element)
            _headerDrag.Press(element);
    }

    private void OnHeaderMouseMove(object sender, MouseEventArgs e) => _headerDrag.Move(e);

    private void OnHeaderMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is UIElement element) _headerDrag.Release(element);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => _controller.CollapseSidebar();

    private void OnExitDetailClick(object sender, RoutedEventArgs e) => _controller.ExitDetailMode();

    private void OnDismissAssociationClick(object sender, RoutedEventArgs e) => _controller.DismissAssociations();

    private void OnAllMemosClick(object sender, RoutedEventArgs e) => _controller.OpenAllMemos();

    /// <summary>
    /// Clicking History again while the archive panel is open returns to the to-do panel.
    /// </summary>
    private void OnHistoryClick(object sender, RoutedEventArgs e)
    {
        TogglePanel(SidebarPanel.Archive);
    }

    private void OnOpenDataDirectoryClick(object sender, RoutedEventArgs e) => _controller.OpenDataDirectory();

    private void OnDiagnosticsClick(object sender, RoutedEventArgs e) => TogglePanel(SidebarPanel.Diagnostics);

    private void OnSettingsClick(object sender, RoutedEventArgs e) => TogglePanel(SidebarPanel.Settings);

    private void OnAboutClick(object sender, RoutedEventArgs e) => TogglePanel(SidebarPanel.About);

    private void OnBackToTodosClick(object sender, RoutedEventArgs e)
    {
        _panel = SidebarPanel.Todos;
        ApplyPanel();
    }

    private void OnOpenWebsiteClick(object sender, RoutedEventArgs e)
    {
        // OpenUrl returns null on success; any other string is a problem message shown as a
        // notice.
        string problem = WindowExtensions.OpenUrl(WebsiteUrl);
        if (problem != null)
            ShowNotice(problem);
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        ShowNotice("正在检查更新（当前 v" + AppVersion + "）...");
        await _controller.CheckForUpdatesAsync(true);
    }
}
