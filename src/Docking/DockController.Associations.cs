/*
 * Keeps the controller's list of cross-conversation association hits and feeds it to listeners and
 * the sidebar. Results from a background detection task are merged into that list, deduplicated
 * and trimmed, and are dropped if the active scope changed while the task ran. Dismissed keys hide
 * hits without removing them, and a setting can hide them all. A nested request object also
 * captures a conversation window, crops its title, fingerprints it and can resolve a display name.
 */
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using selvanex.App.Association;
using selvanex.App.Capture;
using selvanex.App.Infrastructure;
using selvanex.App.Localization;
using selvanex.App.Memos;
using selvanex.App.Recognition;
using selvanex.App.Windows;
using DrawingRectangle = System.Drawing.Rectangle;

namespace selvanex.App.Docking;

public sealed partial class DockController : IDisposable
{
    /// <summary>
    /// The busy flag is cleared before any early return, so a failed or stale run never blocks the
    /// next detection. Results are discarded if the scope key differs, ignoring case, from the one
    /// captured at start.
    /// </summary>
    void OnAssociationCompleted(string scopeKeyAtStart, Task<IReadOnlyList<AssociationHit>> task)
    {
        _associationBusy = false;
        if (task.IsFaulted)
        {
            WindowDiagnosticLogger.Instance.Warn("关联检测失败：" + task.Exception?.GetBaseException().Message);
            return;
        }
        if (!string.Equals(scopeKeyAtStart, CurrentScopeKey, StringComparison.OrdinalIgnoreCase) || task.Result.Count == 0)
            return;
        var merged = _associations.Concat(task.Result)
            .GroupBy(AssociationKey)
            .Select(g => g.OrderByDescending(h => h.Score).First())
            .OrderByDescending(h => h.Score)
            .Take(5)
            .ToList();
        _associations = merged;
        // merged cannot be empty here because the task returned at least one hit.
        WindowDiagnosticLogger.Instance.Info($"关联命中 {task.Result.Count} 条，最高 {merged[0].Score} 分");
        _entryStateInvalid = true;
        AssociationsChanged?.Invoke();
        _sidebar?.Refresh();
    }

    static string AssociationKey(AssociationHit hit) =>
        string.IsNullOrEmpty(hit.Memo.TodoId) ? "scope:" + hit.Memo.ScopeKey : "todo:" + hit.Memo.TodoId;

    IReadOnlyList<AssociationHit> VisibleAssociations() =>
        _associations.Where(h => !_dismissedAssociationKeys.Contains(AssociationKey(h))).ToList();

    /// <summary>
    /// With the setting off this is empty even though stored hits and dismissals are kept.
    /// </summary>
    public IReadOnlyList<AssociationHit> ActiveAssociations =>
        _settings.EnableCrossConversationAssociationAlerts ? VisibleAssociations() : Array.Empty<AssociationHit>();

    void ClearAssociations()
    {
        // Returning early avoids raising AssociationsChanged when nothing would change.
        if (_associations.Count == 0 && _dismissedAssociationKeys.Count == 0) return;
        _associations = Array.Empty<AssociationHit>();
        _dismissedAssociationKeys.Clear();
        _entryStateInvalid = true;
        AssociationsChanged?.Invoke();
    }

    static readonly TimeSpan MaximizedFitCheckDelay = TimeSpan.FromMilliseconds(800);
    sealed record TitleProbe(string Signature, string CleanedName, string? Error);
    readonly record struct PlacementKey(DrawingRectangle Bounds, ZOrderAction Action, IntPtr Reference);
    sealed record SessionExportSnapshot(string ScopeKey, string SessionName, IReadOnlyList<MemoTodo> Todos, IReadOnlyList<ArchivedMemo> Archives);

    /// <summary>
    /// The caller fills these fields before calling ProbeTitle.
    /// </summary>
    sealed class ProbeRequest
    {
        public DockController Controller = null!;
        public ConversationWindowSnapshot Snapshot = null!;
        public IConversationAppAdapter Adapter = null!;
        public double Scale;
        public CaptureRegionSettings? UserTitle;
        public CaptureRegionSettings? UserMessage;
        public bool RunOcr;

        /// <summary>
        /// Only the four listed exception types are turned into a TitleProbe carrying Error; any
        /// other exception propagates.
        /// </summary>
        internal TitleProbe ProbeTitle()
        {
            try
            {
                using var raw = Controller._capture.CaptureWindow(Snapshot.Handle, false);
                if (raw is null)
                    return new TitleProbe(string.Empty, string.Empty, UiText.Format("CsFmt_3e6f1221ebfe", "窗口截图失败"));
                var gray = GrayImage.FromBitmap(raw);
                var layout = Adapter.RegionLocator.Locate(gray, Adapter.Scope.AppId, Scale, UserTitle, UserMessage);
                using var title = WindowCaptureService.Crop(raw, layout.Title);
                if (title is null)
                    return new TitleProbe(string.Empty, string.Empty, "标题区域无效，请在检测中心重新框选。");
                var signature = Controller._fingerprints.Capture(title);
                // Without OCR only the fingerprint is returned and the name stays empty.
                if (!RunOcr) return new TitleProbe(signature, string.Empty, null);
                // The title region is window-relative, so adding the window's origin gives screen
                // coordinates for the accessibility lookup.
                var screen = new DrawingRectangle(Snapshot.Bounds.X + layout.Title.X, Snapshot.Bounds.Y + layout.Title.Y, layout.Title.Width, layout.Title.Height);
                var accessible = OcrDisplayNameMatcher.Clean(Controller._uia.TryReadTitle(Snapshot.Handle, screen, Snapshot.Bounds));
                var ocr = Controller._ocr.ProbeTitle(title);
                var visual = OcrDisplayNameMatcher.Clean(ocr.Ok ? ocr.Text : string.Empty);
                // 优先无障碍树，OCR 仅作兜底。
                var name = AutomaticSessionRegistration.IsValidName(accessible) ? accessible : visual;
                return new TitleProbe(signature, name, null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or ExternalException)
            {
                WindowDiagnosticLogger.Instance.Error("读取标题失败", ex);
                return new TitleProbe(string.Empty, string.Empty, ex.Message);
            }
        }
    }
}

/// <summary>导出</summary>
public sealed record ExportActionResult(bool Success, string Message);
