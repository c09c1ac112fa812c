using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using selvanex.App.Association;
using selvanex.App.Capture;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;
using selvanex.App.Recognition;
using selvanex.App.Sessions;
using Rectangle = System.Drawing.Rectangle;

namespace selvanex.App.Docking;

/// <summary>
/// The controller's state, its construction, start and shutdown, and the members its windows
/// read.
/// </summary>
public sealed partial class DockController : IDisposable
{
    private readonly RecognitionScheduler _scheduler = new();
    private readonly BindingTriggerCoordinator _triggers = new();
    private readonly MaximizedReserveDecider _reserve = new();
    private readonly SideBarAppBarService _appBar = new();
    private readonly OverlayForegroundStabilityGate _foregroundGate = new();
    private readonly GlobalShortcutService _shortcut;
    private readonly Dictionary<System.Windows.Window, PlacementKey> _placements = new();
    private double _lastScale = 1d;
    private Rectangle _lastUsableTargetBounds = Rectangle.Empty;
    private ForegroundDecision _lastDecision = new(false, ForegroundState.TargetClosed);
    private DockEntryState _entryState = DockEntryState.Initial;
    private bool _entryStateInvalid = true;
    private IReadOnlyList<AssociationHit> _associations = Array.Empty<AssociationHit>();
    private readonly HashSet<string> _dismissedAssociationKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AppRuntime> _runtimes = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _reserveEnteredAt;
    private readonly Dictionary<string, SessionExportSnapshot> _pendingExports = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _exportLock = new();
    private readonly CancellationTokenSource _ocrModelCts = new();
    private readonly WindowCaptureService _capture = new();
    private readonly VisualFingerprintService _fingerprints = new();
    private readonly WeChatContactProbeService _uia = new();
    private readonly WeChatMessageUiaReader _uiaReader = new();
    private readonly ChatMessageCaptureService _messageCapture = new();
    private readonly CaptureTextDeduper _captureDeduper = new();
    private readonly WorkBuddyIntegrationService _workBuddy;
    private DateTimeOffset _lastTitleWatchAt;
    private DateTimeOffset _lastAssociationAt;
    private AppRuntime? _observerResetPending;

    /// <summary>Builds every store, engine and service; call on the UI thread, then <see cref="Start"/>.</summary>
    public DockController(ILocalDataDirectoryService directories, SqliteDatabase database)
    {
        _directories = directories ?? throw new ArgumentNullException(nameof(directories));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // Built on the UI thread (App.StartServices), so this is the UI dispatcher.
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Settings come first: the adapters and the OCR chain read them.
        _uiSettingsStore = new SqliteUiSettingsStore(database);
        _settings = _uiSettingsStore.Load();
        _regionStore = new SqliteCaptureRegionStore(database);
        _recognitionStore = new SqliteRecognitionSettingsStore(database);

        // OCR tiers as OcrFallbackPolicy describes: native ONNX when preferred and available, then
        // the Python bridge, then Windows OCR.
        _nativeOcr = new NativeOnnxOcrService(OcrSearchRoots());
        _rapidOcr = new RapidOcrProbeService();
        _ocr = new OcrEngineChain(
            _nativeOcr,
            () => _nativeOcr.IsAvailable,
            () => _settings.PreferNativeOnnxOcr,
            new FallbackOcrProbeService(_rapidOcr, new LocalOcrProbeService()));

        // Hosts are read once; the integration window says a change needs a restart.
        var adapters = ConversationAdapterFactory.Create(_settings);
        _selection = new ConversationAppSelection(adapters);
        var logger = new MemoOperationLogger(directories.LogsDirectory);
        foreach (var adapter in adapters)
        {
            _runtimes[adapter.Scope.AppId] = new AppRuntime(adapter, database, logger, _ocr);
        }

        Attachments = new LocalAttachmentStore(directories);
        ProjectHub = new ProjectHubExportService(directories, Attachments);
        Exporter = new MemoFileExportService(directories, Attachments);
        _workBuddy = new WorkBuddyIntegrationService(
            () => DateTimeOffset.Now,
            log: message => WindowDiagnosticLogger.Instance.Info(message));
        _blacklist = AssociationBlacklist.Load(database);
        _matcher = new MemoAssociationMatcher(_blacklist);

        _shortcut = new GlobalShortcutService();
        _shortcut.Triggered += OnShortcutTriggered;
        _mouseHook = new GlobalMouseDoubleClickHook();
        _mouseHook.DoubleClicked += OnGlobalDoubleClick;
        _mouseHook.LeftClicked += OnGlobalLeftClick;
        _updater = new AutoUpdateService(directories.RootDirectory, _dispatcher, RaiseNotice, Exit);

        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(TickIntervalMs),
        };
        _timer.Tick += OnTick;
    }

    /// <summary>The program should exit (tray, entry menu or an update that installs).</summary>
    public event Action? ExitRequested;

    /// <summary>The binding, mode or entry state changed.</summary>
    public event Action? StateChanged;

    /// <summary>Memos or to-dos changed.</summary>
    public event Action? MemosChanged;

    /// <summary>The association hits changed.</summary>
    public event Action? AssociationsChanged;

    /// <summary>A message for the user.</summary>
    public event Action<string>? Notice;

    /// <summary>Settings were saved.</summary>
    public event Action<UiSettings>? SettingsChanged;

    /// <summary>The runtime of the chat app that is in front (or was last).</summary>
    public AppRuntime Current => _runtimes[_selection.Current.Scope.AppId];

    /// <summary>The live binding of the current app; the stored id is the source of truth.</summary>
    public SessionBinding? CurrentBinding => Current.ResolveCurrentBinding();

    /// <summary>Whether the current app's conversation is bound.</summary>
    public bool IsBound => CurrentBinding is not null;

    /// <summary>Whether the sidebar shows another conversation's memo (detail mode).</summary>
    public bool IsDetailMode => _detail is not null;

    /// <summary>The name of the conversation shown in detail mode, else empty.</summary>
    public string DetailDisplayName => _detail?.DisplayName ?? string.Empty;

    /// <summary>The scope the sidebar shows and edits: the detail memo, else the live binding.</summary>
    public string CurrentScopeKey => _detail?.Key ?? Current.ScopeKeyFor(CurrentBinding);

    /// <summary>
    /// The name paired with <see cref="CurrentScopeKey"/>; unbound maps to the name that
    /// <see cref="ResolveOrCreateScopeKey"/> turns back into the unbound scope.
    /// </summary>
    public string CurrentDisplayName => _detail?.DisplayName ?? CurrentBinding?.DisplayName ?? UnboundExportName;

    /// <summary>The current chat app's name.</summary>
    public string AppDisplayName => _selection.Current.DisplayName;

    /// <summary>The saved, normalized settings.</summary>
    public UiSettings Settings => _settings;

    /// <summary>The current app's memo store.</summary>
    public ICurrentMemoStore Memos => Current.Memos;

    /// <summary>The image attachment store under the data folder.</summary>
    public IAttachmentStore Attachments { get; }

    /// <summary>Which OCR engine is in use, with the model download state when models are missing.</summary>
    public string OcrRuntimeStatus
    {
        get
        {
            var status = OcrFallbackPolicy.BuildStatusText(
                _settings.PreferNativeOnnxOcr,
                _nativeOcr.IsAvailable,
                _nativeOcr.StatusDetail,
                _rapidOcr.IsAvailable,
                _rapidOcr.StatusDetail);
            return OcrModelStatusText is { } models ? status + Environment.NewLine + models : status;
        }
    }

    /// <summary>Runs the startup cleanups, registers hotkeys, starts the services and the timer.</summary>
    public void Start()
    {
        foreach (var runtime in _runtimes.Values)
        {
            try
            {
                var cleanup = TechnicalBindingCleanup.Run(runtime.Sessions, runtime.Memos, runtime.Scope, runtime.CurrentBindingId);
                if (cleanup.CurrentBindingRemoved)
                {
                    runtime.SetCurrentBinding(null);
                    runtime.Sessions.SetCurrentSessionId(null);
                }

                NormalizeHistoricalBindingNames(runtime);
                HistoricalMemoCleanup.Run(runtime.Sessions, runtime.Memos, runtime.Scope);
                runtime.ResolveCurrentBinding();
            }
            catch (SqliteException exception)
            {
                WindowDiagnosticLogger.Instance.Error("启动清理失败：" + runtime.Scope.AppId, exception);
            }
        }

        // ApplySettings only registers changed shortcuts, so the first registration is done here.
        foreach (var (action, shortcut) in ConfiguredShortcuts(_settings))
        {
            if (_shortcut.Register(action, shortcut) is { } failure)
            {
                WindowDiagnosticLogger.Instance.Warn(failure);
                RaiseNotice(failure);
            }
        }

        UpdateMouseHook();
        // The Python bridge checks for its interpreter once; doing it here keeps that off the UI thread.
        _ = Task.Run(() => _rapidOcr.IsAvailable);
        _updater.Start();
        StartAutoDownloadOcrModels();
        if (_chineseModelsReady)
        {
            WarmUpNativeOcr();
        }

        QueueAllSessionExports();
        _scheduler.Request("启动");
        _timer.Start();
        RaiseStateChanged();
    }

    /// <summary>Stops the timer and services and closes every window; safe to call twice.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        CancelOcrModelDownload();
        _ocrModelCts.Dispose();
        _mouseHook.Dispose();
        _shortcut.Dispose();
        // The AppBar hook lives on the sidebar's window, so it is released before the sidebar closes.
        ReleaseMaximizedReserve();
        _appBar.Dispose();
        _updater.Dispose();
        CloseIntegrationWindows();
        foreach (var window in new System.Windows.Window?[] { _allMemos, _settingsWindow, _diagnosticsWindow, _alert, _toast, _sidebar, _bubble, _strip })
        {
            window?.Close();
        }

        _nativeOcr.Dispose();
    }

    /// <summary>Deletes every memo, archive, binding and attachment; null on success, else the error.</summary>
    public string? ClearAllData()
    {
        try
        {
            using (var connection = _database.Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var table in new[] { "memo_todos", "current_memos", "archived_memos", "session_binding_ocr_aliases", "session_bindings" })
                {
                    SqliteDatabase.Execute(connection, transaction, "DELETE FROM " + table);
                }

                transaction.Commit();
            }

            foreach (var runtime in _runtimes.Values)
            {
                runtime.SetCurrentBinding(null);
                runtime.Sessions.SetCurrentSessionId(null);
            }

            _directories.ClearAttachments();
            _detail = null;
            ClearAssociations();
            NotifyMemosChanged();
            RaiseStateChanged();
            return null;
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            WindowDiagnosticLogger.Instance.Error("清空本地数据失败", exception);
            return exception.Message;
        }
    }

    /// <summary>Checks the update manifest and installs a newer version.</summary>
    public Task<UpdateCheckResult> CheckForUpdatesAsync(bool showWindow) =>
        _updater.CheckAndApplyAsync(manual: showWindow);

    /// <summary>Hands the update package's address to a download tool and tells the user.</summary>
    public async Task DownloadUpdateWithExternalToolAsync() =>
        RaiseNotice(await _updater.DownloadWithExternalToolAsync());

    /// <summary>Asks for a downloaded update zip and installs it.</summary>
    public async Task InstallUpdateFromLocalFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "更新包 (*.zip)|*.zip" };
        if (dialog.ShowDialog() == true)
        {
            RaiseNotice(await _updater.InstallFromFileAsync(dialog.FileName));
        }
    }

    /// <summary>Saves a title region the user selected in the detection center for the current app.</summary>
    public void SaveTitleRegion(CaptureRegionSettings region)
    {
        _regionStore.Save(Current.Scope.AppId, CaptureRegionKind.Title, region);
        Current.TitleRegion = null;
        _scheduler.Request("标题区域已更新");
    }

    /// <summary>Drops the user's title region so the located or default one is used again.</summary>
    public void ResetTitleRegion()
    {
        _regionStore.Reset(Current.Scope.AppId, CaptureRegionKind.Title);
        Current.TitleRegion = null;
        _scheduler.Request("标题区域已重置");
    }

    private void Exit() => ExitRequested?.Invoke();

    /// <summary>Makes <paramref name="binding"/> the runtime's current conversation.</summary>
    private void SwitchTo(AppRuntime runtime, SessionBinding binding)
    {
        var changed = !string.Equals(runtime.CurrentBindingId, binding.Id, StringComparison.OrdinalIgnoreCase);
        runtime.SetCurrentBinding(binding);
        runtime.Sessions.SetCurrentSessionId(binding.Id);
        runtime.LastPublishedDisplayName = binding.DisplayName;
        runtime.UnbindEvidenceCount = 0;
        if (changed)
        {
            ClearAssociations();
            // The association check reads through the observer off the UI thread.
            if (_associationBusy)
            {
                _observerResetPending = runtime;
            }
            else
            {
                runtime.ChatObserver.Reset();
            }
        }
    }

    private static ZOrderAction ZActionFor(ForegroundState state) => state switch
    {
        ForegroundState.TargetActive or ForegroundState.AuxiliaryActive or ForegroundState.Background => ZOrderAction.AboveReference,
        ForegroundState.TargetMinimized => ZOrderAction.Topmost,
        _ => ZOrderAction.Keep,
    };

    private void UpdateMouseHook()
    {
        if (_disposed)
        {
            return;
        }

        if (_settings.EnableDoubleClickCaptureMessage || _settings.EnableClickTriggeredRecognition)
        {
            _mouseHook.Install();
        }
        else
        {
            _mouseHook.Uninstall();
        }
    }

    private void DrainExportQueue()
    {
        try
        {
            while (true)
            {
                List<SessionExportSnapshot> batch;
                lock (_exportLock)
                {
                    if (_pendingExports.Count == 0)
                    {
                        _exportWorkerRunning = false;
                        return;
                    }

                    batch = _pendingExports.Values.ToList();
                    _pendingExports.Clear();
                }

                foreach (var snapshot in batch)
                {
                    try
                    {
                        Exporter.ExportSession(snapshot.ScopeKey, snapshot.SessionName, snapshot.Todos, snapshot.Archives);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
                    {
                        WindowDiagnosticLogger.Instance.Warn($"会话导出失败：{snapshot.SessionName} {exception.Message}");
                    }
                }
            }
        }
        catch
        {
            lock (_exportLock)
            {
                _exportWorkerRunning = false;
            }

            throw;
        }
    }

    /// <summary>Warms the native OCR engine in the background when it is preferred and its models are there.</summary>
    private void WarmUpNativeOcr()
    {
        if (!_settings.PreferNativeOnnxOcr || !_chineseModelsReady)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                // One probe loads the ONNX session, so the first real probe does not pay for it.
                using var blank = new System.Drawing.Bitmap(32, 32);
                _nativeOcr.ProbeTitle(blank);
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException or NotSupportedException)
            {
                WindowDiagnosticLogger.Instance.Warn("原生 OCR 预热失败：" + exception.Message);
            }
        });
    }

    private static IEnumerable<(ShortcutAction Action, string Shortcut)> ConfiguredShortcuts(UiSettings settings)
    {
        yield return (ShortcutAction.AllMemos, settings.AllMemosShortcut);
        yield return (ShortcutAction.SaveSelectedMessage, settings.SaveSelectedMessageShortcut);
        yield return (ShortcutAction.MultiSelectMessages, settings.MultiSelectMessagesShortcut);
    }
}
