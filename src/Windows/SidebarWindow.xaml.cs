/*
 * Defines the sidebar window, which shows the current session's cards with a status header,
 * association alerts, a footer memo badge and switchable panels for to-dos, history, settings,
 * diagnostics and about. The constructor binds the lists, forwards header drag events, sets up the
 * notice timer and subscribes to controller events, which are released when the window closes.
 * `Refresh`, visibility changes and controller notifications decide when cards reload, while
 * `_panel` drives what `ApplyPanel` shows and loads. Shared helpers serve all partial files:
 * notices, error reporting, the `IsRecoverable` filter and visual/logical tree searches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using selvanex.App.Association;
using selvanex.App.Capture;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;

namespace selvanex.App.Windows;

/// <summary>
/// 侧边栏：贴在目标应用旁，平铺当前会话的备忘卡片；“历史”按钮切换到存档面板。
/// </summary>
public partial class SidebarWindow : Window
{
    /// <summary>网站地址（公开入口）。</summary>
    public const string WebsiteUrl = "https://memo-site.example/";
    /// <summary>页眉中显示的域名（不带协议）。</summary>
    public const string WebsiteDisplayHost = "memo-site.example";
    /// <summary>当前版本号。</summary>
    public static string AppVersion => AppVersionInfo.Current;

    /// <summary>
    /// Seconds a notice stays visible after the latest ShowNotice.
    /// </summary>
    private const int NoticeDurationSeconds = 4;

    private readonly DockController _controller;
    private readonly ObservableCollection<TodoItemViewModel> _todos = new();
    private readonly ObservableCollection<ArchiveItemViewModel> _archives = new();
    private readonly DragGesture _headerDrag = new();
    private readonly DispatcherTimer _noticeTimer;

    /// <summary>当前展示在面板里的备忘归属。</summary>
    private string _loadedScope;
    /// <summary>标记本窗体自己触发了通知，避免自身保存时刷新整列表。</summary>
    private bool _selfNotify;
    /// <summary>
    /// The last rendered association signature; an empty string matches an empty hit list, so
    /// nothing is rebuilt then.
    /// </summary>
    private string _associationSignature = string.Empty;
    private string _lastSyncedOcrText = string.Empty;
    private TodoItemViewModel _lastFocused;
    private TodoItemViewModel _archiveTarget;
    private SidebarPanel _panel;
    private bool _drawerOpen;
    /// <summary>True while a recognition drawer action runs, so a second one cannot start.</summary>
    private bool _drawerActionRunning;
    private SettingsPanelView _settingsView;
    private DiagnosticsPanelView _diagnosticsView;
    /// <summary>
    /// True when the name box was last filled from the binding's display name.
    /// </summary>
    private bool _drawerShowsBindingName;

    public SidebarWindow(DockController controller)
    {
        _controller = controller;
        InitializeComponent();

        // Header drag events are re-raised as this window's events for whatever moves the sidebar.
        _headerDrag.Started += () => DragStarted?.Invoke();
        _headerDrag.Moved += (dx, dy) => DragMoved?.Invoke(dx, dy);
        _headerDrag.Completed += () => DragCompleted?.Invoke();

        TodoList.ItemsSource = _todos;
        ArchiveList.ItemsSource = _archives;
        AboutVersionText.Text = AppVersionInfo.DisplayVersion;
        AboutMarkText.Text = BrandIdentity.BrandMark;
        FooterBrandText.Text = BrandIdentity.FooterText(AppVersion);
        ApplyCornerRadius(controller.Settings.WindowCornerRadius);

        // A single timer serves all notices; each notice restarts it, so the notice hides a fixed
        // time after the latest message.
        _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NoticeDurationSeconds) };
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            NoticeText.Visibility = Visibility.Collapsed;
        };

        _controller.MemosChanged += OnControllerMemosChanged;
        _controller.Notice += ShowNotice;
        IsVisibleChanged += OnVisibleChanged;
        // The controller events are unsubscribed on close so the closed window gets no more
        // callbacks, and any pending OCR wait is cancelled.
        Closed += (_, _) =>
        {
            _controller.MemosChanged -= OnControllerMemosChanged;
            _controller.Notice -= ShowNotice;
            CancelPixPinOcrWait();
        };

        RefreshHeaderAndPanels();
    }

    /// <summary>用户拖动页眉，请求主窗体跟随移动。</summary>
    public event Action DragStarted;
    public event Action<int, int> DragMoved;
    public event Action DragCompleted;

    /// <summary>输入框正在接收键盘焦点（编辑备忘）。</summary>
    public bool IsEditing => IsVisible && IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox;

    /// <summary>侧边栏当前处于默认备忘面板且识别抽屉已收起。</summary>
    public bool IsDefaultPanel => _panel == SidebarPanel.Todos
        && !_drawerOpen;

    public void ApplyCornerRadius(int radius)
    {
        // The radius is clamped to 0 to 32; for example, 40 becomes 32 and -5 becomes 0.
        ShellBorder.CornerRadius = new CornerRadius(Math.Clamp(radius, 0, 32));
    }

    /// <summary>刷新页眉与关联提示；会话切换时重新加载备忘列表。</summary>
    public void Refresh()
    {
        RefreshHeaderAndPanels();
        // The cards are reloaded only when the current scope differs from the one on screen.
        if (_loadedScope != _controller.CurrentScopeKey)
        {
            ReloadTodos(force: true);
        }
        UpdateFooterBadge();
    }

    private void RefreshHeaderAndPanels()
    {
        UpdateHeader();
        DetailBanner.Visibility = _controller.IsDetailMode ? Visibility.Visible : Visibility.Collapsed;
        // The unbound hint shows only when the session is neither bound nor in detail mode.
        UnboundHintCard.Visibility = !_controller.IsBound && !_controller.IsDetailMode
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateDrawerState();
        RefreshAssociations();
        if (_panel == SidebarPanel.Diagnostics)
        {
            _diagnosticsView?.Refresh();
        }
    }

    private void UpdateHeader()
    {
        HeaderTitleText.Text = _controller.CurrentDisplayName;
        string color;
        string status;
        // Detail mode takes precedence over bound, and bound over unbound, for the header colour
        // and subtitle.
        if (_controller.IsDetailMode)
        {
            color = "#2563EB";
            status = "当前备忘属于：" + _controller.DetailDisplayName;
        }
        else if (_controller.IsBound)
        {
            color = "#15803D";
            status = "已绑定：" + _controller.CurrentDisplayName;
        }
        else
        {
            color = "#B45309";
            status = UiText.Get("SidebarWindow_Text_004");
        }
        HeaderStatusDot.Fill = UiFactory.Brush(color);
        HeaderSubtitleText.Foreground = UiFactory.Brush(color);
        HeaderSubtitleText.Text = status;
    }

    private void RefreshAssociations()
    {
        IReadOnlyList<AssociationHit> hits = _controller.ActiveAssociations;
        // The association cards are rebuilt only when the joined scope, to-do, level and score
        // string of the hits changes, so repeated refreshes with the same hits leave the cards
        // untouched.
        string signature = string.Join("|", hits.Select(h =>
            $"{h.Memo.ScopeKey}/{h.Memo.TodoId}/{h.Level}/{h.Score}"));
        if (signature == _associationSignature) return;
        _associationSignature = signature;

        AssociationList.Children.Clear();
        foreach (AssociationHit hit in hits)
        {
            Border card = AssociationCardFactory.Create(hit, _controller.OpenAssociation);
            AssociationList.Children.Add(card);
        }
        AssociationCountText.Text = hits.Count.ToString();
        AssociationAlertPanel.Visibility = hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateFooterBadge()
    {
        try
        {
            int total = _controller.Memos.CountAllActive();
            // Counts above 99 show as "99+"; a count of 0 shows the icon instead of the badge.
            AllMemosBadgeText.Text = total > 99 ? "99+" : total.ToString();
            AllMemosBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            AllMemosIcon.Visibility = total > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            ReportError("统计备忘数量失败", ex);
        }
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Showing the window does a full refresh and a forced reload; hiding it flushes edits and
        // deletes blank cards.
        if (IsVisible)
        {
            RefreshHeaderAndPanels();
            ReloadTodos(force: true);
            UpdateFooterBadge();
            return;
        }
        FlushAllTodos();
        PurgeBlankTodos();
    }

    private void OnControllerMemosChanged()
    {
        // Notifications from this window or while it is hidden do not reload. The reload is not
        // forced, so it is also skipped while editing in the same scope, but the badge is always
        // updated.
        if (!_selfNotify && IsVisible)
        {
            ReloadTodos(false);
        }
        UpdateFooterBadge();
    }

    // ---------------- 面板切换 ----------------

    private void TogglePanel(SidebarPanel target)
    {
        // Choosing the panel that is already open returns to the to-do panel.
        _panel = _panel == target ? SidebarPanel.Todos : target;
        ApplyPanel();
    }

    private void ApplyPanel()
    {
        TodosModePanel.Visibility = _panel == SidebarPanel.Todos ? Visibility.Visible : Visibility.Collapsed;
        ArchiveModePanel.Visibility = _panel == SidebarPanel.Archive ? Visibility.Visible : Visibility.Collapsed;
        SettingsModePanel.Visibility = _panel == SidebarPanel.Settings ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsModePanel.Visibility = _panel == SidebarPanel.Diagnostics ? Visibility.Visible : Visibility.Collapsed;
        AboutPanel.Visibility = _panel == SidebarPanel.About ? Visibility.Visible : Visibility.Collapsed;
        // Each panel loads its own data when shown; About needs no loading.
        switch (_panel)
        {
            case SidebarPanel.Todos: ReloadTodos(false); break;
            case SidebarPanel.Archive: ReloadArchives(); break;
            case SidebarPanel.Settings: EnsureSettingsView().LoadFromController(); break;
            case SidebarPanel.Diagnostics: EnsureDiagnosticsView().Refresh(); break;
        }
        // Runs last, so blank cards are purged only once the switch has left the to-do panel.
        PurgeBlankTodosWhenLeaving();
    }

    // ---------------- 提示与错误 ----------------

    private void ShowNotice(string message)
    {
        // A blank message is ignored and leaves any current notice and its timer unchanged.
        if (string.IsNullOrWhiteSpace(message)) return;
        NoticeText.Text = message;
        NoticeText.Visibility = Visibility.Visible;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private void ReportError(string action, Exception ex)
    {
        WindowDiagnosticLogger.Instance.Error("侧边栏：" + action, ex);
        ShowNotice(action + "：" + ex.Message);
    }

    /// <summary>
    /// The exceptions caught by handlers throughout the window; ExternalException also covers
    /// COMException, which clipboard calls can throw. Any other exception type propagates.
    /// </summary>
    private static bool IsRecoverable(Exception ex) =>
        ex is IOException
            or InvalidOperationException
            or UnauthorizedAccessException
            or ArgumentException
            or ExternalException
            or NotSupportedException
            or TimeoutException;

    /// <summary>沿可视树（或逻辑树）向上查找所属的备忘项。</summary>
    private static TodoItemViewModel FindTodoViewModel(DependencyObject start)
    {
        DependencyObject current = start;
        while (current != null)
        {
            if (current is FrameworkElement { DataContext: TodoItemViewModel vm })
                return vm;
            // DataContext is inherited, so the start element itself usually matches. Visual and 3D
            // elements climb the visual tree, and other elements, such as text content elements,
            // climb the logical tree.
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>深度优先查找可视树中第一个 T 类型的后代。</summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Each child is tested before its own descendants, and an earlier sibling's whole subtree
        // is searched before a later sibling.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindDescendant<T>(child) is { } found) return found;
        }
        return null;
    }

    private enum SidebarPanel
    {
        Todos = 0,
        Archive = 1,
        Settings = 2,
        Diagnostics = 3,
        About = 4,
    }
}
