using System.Runtime.InteropServices;
using System.Windows.Interop;
using selvanex.App.Association;
using selvanex.App.Capture;
using selvanex.App.Infrastructure;
using selvanex.App.Recognition;
using selvanex.App.Sessions;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace selvanex.App.Docking;

/// <summary>
/// The engine: the timer tick that follows the chat window, the title watch, the association
/// check, recognition and its verdict, and the hotkey handler.
/// </summary>
public sealed partial class DockController : IDisposable
{
    /// <summary>Recognitions in a row without evidence for the bound conversation before it is unbound.</summary>
    private const int UnbindAfterMisses = 3;
    private const string RecheckNewSessionReason = "复核新会话";
    private const string ConfirmNewSessionReason = "确认新会话";

    private void OnTick(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var foreground = NativeWindowEnumeration.GetForegroundWindowHandle();
        if (_selection.Update(foreground))
        {
            ClearAssociations();
            _triggers.Reset();
            _foregroundGate.Reset();
            _placements.Clear();
            _targetWasActive = false;
            RaiseStateChanged();
            _scheduler.Request("切换会话应用");
        }

        var adapter = _selection.Current;
        var target = adapter.FindMainWindow();
        _target = target!;
        var own = OwnWindowHandles();
        var foregroundInfo = NativeWindowEnumeration.Describe(foreground);

        // A screen capture tool in front: the overlays step behind it and recognition pauses.
        var captureWindow = NativeWindowEnumeration.FindActiveScreenCaptureWindow(
            foregroundInfo, own, target?.Handle ?? nint.Zero, adapter.OwnsProcess);
        if (captureWindow != nint.Zero)
        {
            if (!_captureSuspended)
            {
                _captureSuspended = true;
                _scheduler.Pause("截图工具在前台");
            }

            foreach (var overlay in new System.Windows.Window?[] { _strip, _bubble, _sidebar, _alert, _toast })
            {
                if (overlay is { IsVisible: true })
                {
                    NativeWindowEnumeration.SendBehind(new WindowInteropHelper(overlay).Handle, captureWindow);
                }
            }

            return;
        }

        if (_captureSuspended)
        {
            _captureSuspended = false;
            _scheduler.Resume();
            _placements.Clear();
        }

        var decision = _foregroundGate.Evaluate(
            foreground,
            target,
            own,
            foregroundInfo is { } info && adapter.IsAuxiliaryWindow(info, target),
            adapter.IsProcessRunning(),
            now);
        _lastDecision = decision;
        if (!decision.ShouldShow)
        {
            HideOverlays();
            return;
        }

        if (decision.State == ForegroundState.TargetMinimized || target is null || !target.IsUsable)
        {
            UpdateMinimizedOverlays(target);
            return;
        }

        ExitMinimizedMode();
        _lastUsableTargetBounds = target.Bounds;

        var active = decision.State == ForegroundState.TargetActive;
        if (active && !_targetWasActive)
        {
            _scheduler.Request("窗口激活");
        }

        _targetWasActive = active;
        var sizeObservation = _triggers.ObserveWindowSize(target.Bounds.Size, now);
        if (sizeObservation == WindowSizeObservation.Settled)
        {
            _scheduler.Request("窗口尺寸稳定");
        }

        if (_triggers.TryConsumeClickTrigger(now))
        {
            _scheduler.Request("点击会话列表");
        }

        if (CurrentHostReadsContent && sizeObservation != WindowSizeObservation.Resizing)
        {
            WatchTitle(Current, target, now);
            CheckAssociations(Current, target, now);
            PumpRecognition(adapter, target, now);
        }

        UpdateOverlays(target, decision);
    }

    /// <summary>Handles of this program's visible windows.</summary>
    private HashSet<nint> OwnWindowHandles()
    {
        var handles = new HashSet<nint>();
        foreach (var window in new System.Windows.Window?[]
                 {
                     _strip, _bubble, _sidebar, _alert, _toast, _allMemos, _settingsWindow, _diagnosticsWindow,
                     _namingWindow, _integrationWindow,
                 })
        {
            if (window is { IsVisible: true })
            {
                handles.Add(new WindowInteropHelper(window).Handle);
            }
        }

        return handles;
    }

    /// <summary>
    /// Every <see cref="TitleWatchIntervalMs"/>, compares a light signature of the title region
    /// with the last one; a changed title asks for recognition.
    /// </summary>
    private void WatchTitle(AppRuntime runtime, ConversationWindowSnapshot target, DateTimeOffset now)
    {
        if (_titleWatchBusy || runtime.TitleRegion is not { } region
            || now - _lastTitleWatchAt < TimeSpan.FromMilliseconds(TitleWatchIntervalMs))
        {
            return;
        }

        _lastTitleWatchAt = now;
        _titleWatchBusy = true;
        var crop = MessageAreaGeometry.Rescale(region, runtime.TitleRegionWindowSize, target.Bounds.Size);
        var handle = target.Handle;
        _ = Task.Run(() =>
            {
                using var shot = _capture.CaptureWindow(handle, false);
                using var title = shot is null ? null : WindowCaptureService.Crop(shot, crop);
                return title is null ? null : TitleWatchChangeDetector.ComputeSignature(GrayImage.FromBitmap(title));
            })
            .ContinueWith(
                task => _dispatcher.BeginInvoke(() => OnTitleWatchCompleted(runtime, task)),
                TaskScheduler.Default);
    }

    private void OnTitleWatchCompleted(AppRuntime runtime, Task<byte[]?> task)
    {
        _titleWatchBusy = false;
        if (_disposed || task.IsFaulted || task.Result is not { } signature)
        {
            if (task.IsFaulted)
            {
                WindowDiagnosticLogger.Instance.Warn("标题监视失败：" + task.Exception?.GetBaseException().Message);
            }

            return;
        }

        var previous = runtime.LastTitleWatchSignature;
        runtime.LastTitleWatchSignature = signature;
        if (previous is not null && TitleWatchChangeDetector.Compare(previous, signature).Changed)
        {
            _scheduler.Request("标题变化");
        }
    }

    /// <summary>
    /// Every <see cref="AssociationIntervalMs"/>, reads new chat lines and matches them against the
    /// memos of other conversations.
    /// </summary>
    private void CheckAssociations(AppRuntime runtime, ConversationWindowSnapshot target, DateTimeOffset now)
    {
        if (_associationBusy || !_settings.EnableCrossConversationAssociationAlerts
            || runtime.MessageRegion is not { } region
            || now - _lastAssociationAt < TimeSpan.FromMilliseconds(AssociationIntervalMs))
        {
            return;
        }

        _lastAssociationAt = now;
        _associationBusy = true;
        var scopeKeyAtStart = CurrentScopeKey;
        var crop = MessageAreaGeometry.Rescale(region, runtime.TitleRegionWindowSize, target.Bounds.Size);
        var handle = target.Handle;
        var matcher = _matcher;
        _ = Task.Run<IReadOnlyList<AssociationHit>>(() =>
            {
                using var shot = _capture.CaptureWindow(handle, false);
                using var messages = shot is null ? null : WindowCaptureService.Crop(shot, crop);
                if (messages is null)
                {
                    return Array.Empty<AssociationHit>();
                }

                var observation = runtime.ChatObserver.Observe(messages);
                return observation.Skipped || observation.NewMessages.Count == 0
                    ? Array.Empty<AssociationHit>()
                    : matcher.Match(observation.NewMessages, runtime.Overview.LoadAllActiveMemos(), scopeKeyAtStart);
            })
            .ContinueWith(
                task => _dispatcher.BeginInvoke(() =>
                {
                    OnAssociationCompleted(scopeKeyAtStart, task);
                    // A switch made while the observer was reading resets it only now.
                    _observerResetPending?.ChatObserver.Reset();
                    _observerResetPending = null;
                }),
                TaskScheduler.Default);
    }

    private void OnShortcutTriggered(ShortcutAction action)
    {
        switch (action)
        {
            case ShortcutAction.AllMemos:
                OpenAllMemos();
                break;
            case ShortcutAction.SaveSelectedMessage:
                // The hotkey is pressed inside the chat app, which is already in front.
                _ = SaveSelectedMessageAsync(activateTarget: false);
                break;
            case ShortcutAction.MultiSelectMessages:
                _ = OpenMultiSelectMessagesAsync();
                break;
        }
    }

    /// <summary>
    /// Reads which conversation the window shows: title fingerprint first, else the name by UI
    /// Automation or OCR, matched against the saved sessions. Runs on the thread pool.
    /// </summary>
    private RecognitionOutcome RunRecognition(
        AppRuntime runtime,
        ConversationWindowSnapshot target,
        RecognitionSettings recognition,
        double scale,
        CaptureRegionSettings? userTitle,
        CaptureRegionSettings? userMessage)
    {
        try
        {
            using var shot = _capture.CaptureWindow(target.Handle, false);
            if (shot is null)
            {
                return RecognitionOutcome.Failure("窗口截图失败");
            }

            var gray = GrayImage.FromBitmap(shot);
            var adapter = runtime.Adapter;
            var layout = adapter.RegionLocator.Locate(gray, adapter.Scope.AppId, scale, userTitle, userMessage);
            using var title = WindowCaptureService.Crop(shot, layout.Title);
            if (title is null)
            {
                return RecognitionOutcome.Failure("标题区域无效，请在检测中心重新框选。");
            }

            var bindings = runtime.Sessions.LoadAll();
            var signature = _fingerprints.Capture(title);
            var fingerprint = _fingerprints.Match(signature, bindings);
            var light = TitleWatchChangeDetector.ComputeSignature(GrayImage.FromBitmap(title));
            var ocrSkipped = fingerprint.IsReliable && fingerprint.BestScore >= FastPathFingerprintScore;
            var name = string.Empty;
            var engine = "指纹";
            var confidence = OcrTitleResult.UnknownConfidence;
            var trusted = false;
            if (!ocrSkipped)
            {
                var screen = new Rectangle(
                    target.Bounds.X + layout.Title.X, target.Bounds.Y + layout.Title.Y, layout.Title.Width, layout.Title.Height);
                var accessible = OcrDisplayNameMatcher.Clean(_uia.TryReadTitle(target.Handle, screen, target.Bounds));
                if (AutomaticSessionRegistration.IsValidName(accessible))
                {
                    name = accessible;
                    engine = "UIA";
                    trusted = true;
                }
                else
                {
                    var ocr = _ocr.ProbeTitle(title);
                    name = OcrDisplayNameMatcher.Clean(ocr.Ok ? ocr.Text : string.Empty);
                    engine = ocr.Engine;
                    confidence = ocr.Confidence;
                }
            }

            var ocrMatch = ocrSkipped
                ? OcrNameMatch.Empty(string.Empty)
                : OcrDisplayNameMatcher.Match(name, bindings, recognition.Tolerance, recognition.SeparationThreshold);
            return new RecognitionOutcome(
                true,
                string.Empty,
                StrongBindingEvidencePolicy.Evaluate(fingerprint, ocrMatch),
                fingerprint,
                ocrMatch,
                name,
                signature,
                engine,
                ocrSkipped,
                layout.Title,
                layout.Message,
                new Size(gray.Width, gray.Height),
                light,
                confidence,
                trusted);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException
            or IOException or ExternalException or OutOfMemoryException or Microsoft.Data.Sqlite.SqliteException)
        {
            WindowDiagnosticLogger.Instance.Error("识别失败", exception);
            return RecognitionOutcome.Failure(exception.Message);
        }
    }

    /// <summary>
    /// Takes a recognition's verdict on the UI thread: keeps the located regions, then switches,
    /// admits a new conversation or unbinds, unless the user is in detail mode or just bound by hand.
    /// </summary>
    private void OnRecognitionCompleted(AppRuntime runtime, string? reason, Task<RecognitionOutcome> task)
    {
        // Always first: the scheduler stays busy until this is called.
        _scheduler.Complete();
        if (_disposed)
        {
            return;
        }

        var outcome = task.IsFaulted
            ? RecognitionOutcome.Failure(task.Exception?.GetBaseException().Message ?? "识别失败")
            : task.Result;
        if (!outcome.Success)
        {
            WindowDiagnosticLogger.Instance.Warn($"识别失败（{reason}）：{outcome.Error}");
            WindowDiagnosticLogger.Instance.SetStatus("recognition", "识别失败：" + outcome.Error);
            return;
        }

        runtime.TitleRegion = outcome.TitleRegion;
        runtime.MessageRegion = outcome.MessageRegion;
        runtime.TitleRegionWindowSize = outcome.WindowSize;
        runtime.LastTitleFingerprint = outcome.TitleSignature;
        runtime.LastTitleWatchSignature = outcome.TitleLightSignature;
        if (outcome.CleanedName.Length > 0)
        {
            runtime.LastOcrText = outcome.CleanedName;
        }

        WindowDiagnosticLogger.Instance.SetStatus(
            "recognition", $"{outcome.Engine}：{outcome.CleanedName}｜{outcome.Evidence.Reason}");
        var scopeBefore = CurrentScopeKey;
        if (_detail is null && !runtime.IsManualBindingProtected(DateTimeOffset.Now))
        {
            ApplyRecognition(runtime, outcome, reason);
        }

        RaiseStateChanged();
        if (!string.Equals(scopeBefore, CurrentScopeKey, StringComparison.OrdinalIgnoreCase))
        {
            NotifyMemosChanged();
        }
    }

    private void ApplyRecognition(AppRuntime runtime, RecognitionOutcome outcome, string? reason)
    {
        if (outcome.Evidence is { IsStrong: true, Binding: { } strong })
        {
            runtime.Registration.Reset();
            SwitchTo(runtime, strong);
            return;
        }

        if (AmbiguousBindingResolver.ShouldAdopt(outcome.OcrMatch))
        {
            runtime.Registration.Reset();
            SwitchTo(runtime, outcome.OcrMatch.Best!);
            return;
        }

        // A name that no saved session reaches the matcher's tolerance for is a new conversation.
        var tolerance = _recognitionStore.Load(runtime.Scope.AppId).Tolerance;
        if ((outcome.OcrMatch.Best is null || outcome.OcrMatch.BestScore < tolerance)
            && AdmitNewSession(runtime, outcome.CleanedName, outcome, reason) is { } created)
        {
            SwitchTo(runtime, created);
            return;
        }

        if (runtime.CurrentBindingId is null || outcome.OcrSkipped)
        {
            return;
        }

        // A bound conversation that recognition keeps failing to confirm is let go; the title may
        // not change again, so recognition looks again until then.
        runtime.UnbindEvidenceCount++;
        if (runtime.UnbindEvidenceCount < UnbindAfterMisses)
        {
            _scheduler.Request("复核当前会话");
            return;
        }

        WindowDiagnosticLogger.Instance.Info("连续未识别到当前会话，解除绑定");
        runtime.SetCurrentBinding(null);
        runtime.Sessions.SetCurrentSessionId(null);
        runtime.UnbindEvidenceCount = 0;
        ClearAssociations();
    }

    /// <summary>
    /// Creates a session for a name no saved session has, when <see cref="AutomaticSessionRegistration"/>
    /// admits it now or on its second reading; null while it still waits. The second reading is
    /// asked for once per candidate.
    /// </summary>
    private SessionBinding? AdmitNewSession(AppRuntime runtime, string name, RecognitionOutcome outcome, string? reason)
    {
        var admission = AutomaticSessionRegistration.DecideAdmission(name, outcome.OcrConfidence, outcome.TrustedSource);
        var confirmed = admission switch
        {
            NewSessionAdmission.Immediate => name,
            NewSessionAdmission.DelayedRecheck => Confirmed(runtime.Registration.ObserveTolerant(name)),
            NewSessionAdmission.StrictObserve => Confirmed(runtime.Registration.Observe(name)),
            _ => null,
        };
        if (confirmed is null)
        {
            if (admission == NewSessionAdmission.DelayedRecheck && reason != RecheckNewSessionReason)
            {
                // A second look shortly after, past the chat app's switching transients.
                _ = Task.Delay(AutomaticSessionRegistration.RecheckDelayMs).ContinueWith(
                    _ => _dispatcher.BeginInvoke(() => _scheduler.Request(RecheckNewSessionReason)),
                    TaskScheduler.Default);
            }
            else if (admission == NewSessionAdmission.StrictObserve && reason != ConfirmNewSessionReason)
            {
                _scheduler.Request(ConfirmNewSessionReason);
            }

            return null;
        }

        runtime.Registration.Reset();
        WindowDiagnosticLogger.Instance.Info("自动新建会话：" + confirmed);
        return runtime.Sessions.Create(confirmed, outcome.TitleSignature);

        static string? Confirmed(RegistrationDecision decision) =>
            decision.State == RegistrationState.Confirmed ? decision.Name : null;
    }
}
