using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using selvanex.App.Docking;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App
{
    public partial class App : Application
    {
        private SingleInstanceManager? _singleInstance;
        private DockController? _controller;
        private MainWindow? _mainWindow;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private bool _shuttingDown;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            RegisterExceptionHandlers();
            if (WorkBuddyCliExport.IsRequested(e.Args))
            {
                // The CLI export path returns before the single-instance check, so an export can
                // run while the tray copy is running; Shutdown carries the export exit code as the
                // process exit code.
                Shutdown(RunWorkBuddyCliExport(e.Args));
                return;
            }

            // The callback fires when a later copy signals this one; it is marshalled through
            // BeginInvoke so the window is shown on the UI thread, whatever thread delivers the
            // signal.
            _singleInstance = new SingleInstanceManager(() =>
                Dispatcher.BeginInvoke(ShowMainWindow));
            if (!_singleInstance.IsFirstInstance)
            {
                // A second copy only asks the running copy to show its main window, then exits
                // without starting any services.
                _singleInstance.SignalExistingInstance();
                ShutdownNow();
                return;
            }

            try
            {
                StartServices();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or SqliteException)
            {
                WindowDiagnosticLogger.Instance.Error("启动失败", ex);
                MessageBox.Show("无边记启动失败：" + ex.Message,
                    Localization.UiText.Get("SidebarWindow_Text_024"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ShutdownNow();
            }
        }

        /// <summary>命令行导出模式：只做读取与导出，不进入单实例流程，也不启动界面。
        /// 退出码：2 参数非法（错误写入 stderr），1 初始化失败，其余取导出结果。</summary>
        private static int RunWorkBuddyCliExport(string[] args)
        {
            // Exit code 2 is returned before any directory, log or database setup, so a bad
            // argument touches no storage.
            if (!WorkBuddyCliExport.TryParse(args, out var request, out var parseError))
            {
                Console.Error.WriteLine(parseError);
                return 2;
            }

            try
            {
                var directories = new LocalDataDirectoryService();
                // The logger is configured only after the directories exist, because it writes
                // under LogsDirectory.
                directories.EnsureCreated();
                WindowDiagnosticLogger.Instance.Configure(directories.LogsDirectory);
                var database = new SqliteDatabase(directories.DatabasePath);
                database.Initialize();
                // The migration runs before the settings load, so the settings store reads the
                // migrated schema. StartServices keeps the same order.
                AppScopeMigrator.Migrate(database);
                var settings = new SqliteUiSettingsStore(database).Load();
                var result = WorkBuddyCliExport.Run(
                    request, settings, directories, database, DateTimeOffset.Now,
                    AppVersionInfo.Current);
                (result.ExitCode == 0 ? Console.Out : Console.Error).WriteLine(result.Message);
                return result.ExitCode;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidOperationException or SqliteException)
            {
                WindowDiagnosticLogger.Instance.Error("命令行导出初始化失败", ex);
                Console.Error.WriteLine("导出失败：" + ex.Message);
                return 1;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The tray icon is hidden and disposed first, so the notification area is not left
            // with a stale icon after the process ends.
            DisposeTray();
            _controller?.Dispose();
            _singleInstance?.Dispose();
            base.OnExit(e);
        }

        private void StartServices()
        {
            var directories = new LocalDataDirectoryService();
            directories.EnsureCreated();
            WindowDiagnosticLogger.Instance.Configure(directories.LogsDirectory);
            WindowDiagnosticLogger.Instance.Info(
                "无边记 v" + AppVersionInfo.Current + " 启动");
            var database = new SqliteDatabase(directories.DatabasePath);
            database.Initialize();
            AppScopeMigrator.Migrate(database);
            _controller = new DockController(directories, database);
            // The controller can request exit through the same guarded path as the tray's exit
            // command.
            _controller.ExitRequested += ExitApplication;
            _mainWindow = new MainWindow(_controller);
            // The tray is created before _controller.Start(), so its commands exist once the
            // controller starts running.
            CreateTrayIcon();
            _controller.Start();
            _mainWindow.Show();
        }

        private void CreateTrayIcon()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();
            AddMenuItem(menu, "所有备忘", () => _controller?.OpenAllMemos());
            AddMenuItem(menu, "展开侧边栏", () => _controller?.ExpandSidebar());
            AddMenuItem(menu, "重新识别", () => _controller?.RecognizeNow());
            AddMenuItem(menu, "设置", () => _controller?.OpenSettingsWindow());
            AddMenuItem(menu, "群命名助手", () => _controller?.OpenGroupNamingWindow());
            AddMenuItem(menu, "集成设置（AI / WorkBuddy / 其它软件）", () => _controller?.OpenIntegrationSettingsWindow());
            AddMenuItem(menu, "检测中心", () => _controller?.OpenDiagnosticsWindow());
            // These handlers start async work without awaiting it. RunGuarded only catches
            // exceptions thrown synchronously before the first await. Later faults go to the
            // unobserved-task handler.
            AddMenuItem(menu, "检查并自动升级", () => _controller?.CheckForUpdatesAsync(true));
            AddMenuItem(menu, "用下载工具下载更新（Neat Download Manager 等）", () => _controller?.DownloadUpdateWithExternalToolAsync());
            AddMenuItem(menu, "从本地安装包升级...", () => _controller?.InstallUpdateFromLocalFileAsync());
            AddMenuItem(menu, "打开数据目录", () => _controller?.OpenDataDirectory());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            AddMenuItem(menu, "退出", ExitApplication);
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = Localization.UiText.Get("SidebarWindow_Text_024") + " "
                    + AppVersionInfo.DisplayVersion,
                Icon = LoadTrayIcon(),
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        }

        private static void AddMenuItem(System.Windows.Forms.ContextMenuStrip menu, string text, Action action)
        {
            // Every tray command runs behind RunGuarded, so one failing command is logged instead
            // of reaching the dispatcher handler.
            menu.Items.Add(text, null, (_, _) => RunGuarded(text, action));
        }

        private static System.Drawing.Icon LoadTrayIcon()
        {
            try
            {
                var resource = GetResourceStream(new Uri("pack://application:,,,/Assets/logo.ico"));
                if (resource is not null)
                {
                    using Stream stream = resource.Stream;
                    return new System.Drawing.Icon(stream);
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException)
            {
                WindowDiagnosticLogger.Instance.Warn("加载托盘图标失败：" + ex.Message);
            }

            // The stock application icon is used when the resource is missing or fails to load, so
            // the tray always has an icon.
            return System.Drawing.SystemIcons.Application;
        }

        private void DisposeTray()
        {
            if (_trayIcon is null)
            {
                return;
            }

            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        private void ShowMainWindow()
        {
            _mainWindow?.ShowAndActivate();
        }

        private void ExitApplication()
        {
            // Repeated exit requests after shutdown has begun are ignored. The flag is set only
            // inside ShutdownNow, so requests queued before it runs can each post a callback. Each
            // one calls Shutdown again.
            if (_shuttingDown)
            {
                return;
            }

            // The exit is deferred through the dispatcher so that a caller on another thread, or
            // inside a menu click handler, does not shut down mid-callback.
            Dispatcher.BeginInvoke(() =>
            {
                if (_mainWindow is not null)
                {
                    // AllowClose must be set before Shutdown, or OnClosing would cancel the close
                    // and only hide the window.
                    _mainWindow.AllowClose = true;
                }

                ShutdownNow();
            });
        }

        private void ShutdownNow()
        {
            _shuttingDown = true;
            Shutdown();
        }

        private void RegisterExceptionHandlers()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                WindowDiagnosticLogger.Instance.Error("未处理的域异常", args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                WindowDiagnosticLogger.Instance.Error("未观察到的任务异常", args.Exception);
                // Marking the exception observed after logging keeps it from being escalated by
                // the runtime.
                args.SetObserved();
            };
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WindowDiagnosticLogger.Instance.Error("界面线程未处理异常", e.Exception);
            // 标记为已处理，避免单个界面异常直接终止常驻进程。
            e.Handled = true;
        }

        /// <summary>托盘菜单命令的异常屏障：就地捕获并记入诊断日志。</summary>
        private static void RunGuarded(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                WindowDiagnosticLogger.Instance.Error("托盘命令“" + name + "”失败", ex);
            }
        }
    }
}

namespace selvanex.App
{
    public partial class MainWindow : Window
    {
        private readonly DockController _controller;

        public MainWindow(DockController controller)
        {
            _controller = controller;
            InitializeComponent();
            Title = BrandIdentity.BrandTitle + " " + AppVersionInfo.DisplayVersion;
            RunningTitleText.Text = $"SideMemo (SMTD) 正在运行 ({AppVersionInfo.DisplayVersion})";
        }

        public bool AllowClose { get; set; }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!AllowClose)
            {
                // A user close without AllowClose only hides the window, so the tray process keeps
                // running.
                e.Cancel = true;
                Hide();
            }

            base.OnClosing(e);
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

        private void OnExpandClick(object sender, RoutedEventArgs e)
        {
            _controller.ExpandSidebar();
            Hide();
        }

        private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
        {
            HintText.Text = "正在检查更新（当前 " + AppVersionInfo.DisplayVersion + "）...";
            // The button stays enabled during the await, so repeated clicks start overlapping
            // checks. The last one to finish sets the hint text.
            var result = await _controller.CheckForUpdatesAsync(showWindow: true);
            HintText.Text = result.Message;
        }

        private void OnHideClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}

namespace selvanex.App.Windows
{
    /// <summary>备忘列表的一行数据：绑定对象名 / 摘要 / 更新时间 / 是否可跳转，
    /// 以及复选框勾选态。</summary>
    public sealed class AllMemoRow : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public AllMemoRow(int index, CurrentMemoOverviewItem item)
        {
            Index = index;
            Item = item;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>序号列。</summary>
        public int Index { get; }

        /// <summary>该行对应的备忘概览条目。</summary>
        public CurrentMemoOverviewItem Item { get; }

        /// <summary>复选框勾选态，变更时发出 PropertyChanged 通知。</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>稳定行键：事项按 TodoId，其余按 ScopeKey，重新生成行后保持不变。</summary>
        public string SelectionKey => Item.IsTodo ? "todo:" + Item.TodoId : "scope:" + Item.ScopeKey;

        /// <summary>更新时间列；时间为最小值时渲染为空字符串。</summary>
        public string UpdatedText
            => Item.UpdatedAt == DateTimeOffset.MinValue ? string.Empty : Item.UpdatedAt.LocalDateTime.ToString("MM-dd HH:mm");

        /// <summary>「绑定对象」列。</summary>
        public string ObjectName => Item.ObjectName;

        /// <summary>摘要列。</summary>
        public string Summary => Item.Summary;

        /// <summary>仅已绑定的条目可跳转。</summary>
        public bool CanJump => Item.IsBound;
    }

    /// <summary>列表勾选状态的辅助算法，用于在行集重新生成前后保留勾选。</summary>
    public static class AllMemoSelection
    {
        /// <summary>返回可见行中已勾选的行。</summary>
        public static IReadOnlyList<AllMemoRow> SelectedOf(
            IEnumerable<AllMemoRow> visibleRows)
            => visibleRows.Where(r => r.IsSelected).ToList();

        public static bool? Summarize(IReadOnlyCollection<AllMemoRow> visibleRows)
        {
            // An empty list reports false, unchecked, rather than indeterminate, so the header
            // checkbox shows as cleared.
            if (visibleRows.Count == 0)
            {
                return false;
            }

            var selected = visibleRows.Count(r => r.IsSelected);
            // Tri-state result: false if none are checked, true if all are checked, null if some
            // are checked. With 3 rows and 1 checked, the result is null.
            return selected == 0 ? false : selected == visibleRows.Count ? true : null;
        }

        public static void ToggleAll(IReadOnlyCollection<AllMemoRow> visibleRows)
        {
            // Only "all checked" toggles to clear. A partial selection or none toggles to select
            // all, so with 1 of 3 rows checked every row becomes checked.
            var target = !(Summarize(visibleRows) ?? false);
            foreach (var row in visibleRows)
            {
                row.IsSelected = target;
            }
        }

        /// <summary>在行集重新生成前抓取已勾选行的键。</summary>
        public static HashSet<string> CaptureKeys(
            IEnumerable<AllMemoRow> rows)
            => rows.Where(r => r.IsSelected).Select(r => r.SelectionKey)
                .ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Every row is overwritten, so rows whose keys are absent are cleared, not left unchanged.
        /// Keys with no matching row are simply ignored.
        /// </summary>
        public static void Restore(
            IEnumerable<AllMemoRow> rows,
            ISet<string> keys)
        {
            foreach (var row in rows)
            {
                row.IsSelected = keys.Contains(row.SelectionKey);
            }
        }
    }
}
