/*
 * Resolve looks for an existing binding, first by exact name ignoring case and then by normalised
 * name. If none is found, it renames the previously bound session when the names are similar
 * enough, or else creates a new binding. It then appends the title fingerprint as a sample,
 * absorbs other bindings whose names normalise the same or score at or above MergeSimilarity, and
 * stores the OCR text as an alias. Absorbing copies aliases, moves memos through the injected
 * callback and deletes the source. Listed store exceptions in side steps only go to the optional
 * warn callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using selvanex.App.Recognition;

namespace selvanex.App.Sessions;

/// <summary>
/// 用户手动识别时，把“本次标题”落到正确的持久绑定上。
///
/// 解决两类漂移：
/// 1. 已有会话改名了 —— 例如原 GPU 技术群改名为 GPU 技术交流群。此时不能新建一个
///    “GPU 技术交流群”，而要沿用原绑定，并登记旧名作别名，这样它的视觉指纹、
///    备忘录和滚动条全部保留。
/// 2. 同一个群被两种识别路径各建了一份 —— 归一化下相同就视为同一个，把它
///    吸收过来并合并别名。
/// </summary>
public sealed class ManualBindingResolver
{
    /// <summary>判定“改名”的最低相似度。</summary>
    public const double RenameSimilarity = 0.55;

    /// <summary>判定“同一个群”的最低相似度。</summary>
    public const double MergeSimilarity = 0.85;

    private readonly ISessionBindingStore _sessions;
    /// <summary>
    /// Called as (sourceId, targetId). Absorb calls it before deleting the source, so the memos are
    /// moved while the source id still exists.
    /// </summary>
    private readonly Action<string, string> _migrateMemos;
    /// <summary>
    /// May be null, in which case ignored failures leave no trace.
    /// </summary>
    private readonly Action<string>? _warn;

    public ManualBindingResolver(
        ISessionBindingStore sessions,
        Action<string, string> migrateMemos,
        Action<string>? warn = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _migrateMemos = migrateMemos ?? throw new ArgumentNullException(nameof(migrateMemos));
        _warn = warn;
    }

    /// <param name="name">本次识别到的会话名称。</param>
    /// <param name="currentBound">之前手动识别绑定的会话，可为空。</param>
    /// <param name="signature">会话标题区的视觉指纹。</param>
    /// <param name="ocrText">原始 OCR 文本，用于记录别名。</param>
    public SessionBinding Resolve(string name, SessionBinding? currentBound, string signature, string? ocrText)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("会话名称不能为空。", nameof(name));

        // This snapshot is used only for lookup. MergeSynonyms reloads, because ReuseExisting may
        // already have deleted or renamed bindings.
        var all = _sessions.LoadAll();
        var existing = FindExisting(all, name);

        var binding = existing is not null
            ? ReuseExisting(existing, name, currentBound)
            : CreateOrRenameCurrent(name, currentBound, signature);

        // 指纹与本次标题不同时，把本次指纹作为新样本追加到绑定的指纹里。
        if (!string.IsNullOrWhiteSpace(signature)
            && !string.Equals(binding.VisualFingerprint, signature, StringComparison.Ordinal))
        {
            // A failure here is only warned. The binding keeps its old fingerprint and Resolve
            // still succeeds. A blank signature skips this step.
            Guard(() => _sessions.UpdateFingerprint(
                binding.Id,
                TemplateFingerprintCodec.AppendSample(binding.VisualFingerprint, signature)), "更新标题指纹");
        }

        // This runs against a fresh LoadAll, so a currentBound already absorbed in ReuseExisting
        // is no longer seen.
        MergeSynonyms(binding, name);

        if (!string.IsNullOrWhiteSpace(ocrText)
            && !string.Equals(ocrText, binding.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            // OCR text that equals the final display name, ignoring case, is not stored.
            Guard(() => _sessions.AddOcrAlias(binding.Id, ocrText), "记录 OCR 别名");
        }

        // Re-reads the binding so the result includes the fingerprint and aliases written above.
        // It falls back to the local copy if the lookup returns null.
        return _sessions.GetById(binding.Id) ?? binding;
    }

    /// <summary>精确同名优先，其次归一化相同（典型如 GPU技术群 与 GPU 技术群）。</summary>
    private static SessionBinding? FindExisting(IReadOnlyList<SessionBinding> all, string name)
    {
        // An exact match wins even if another binding also matches after normalisation. The second
        // pass normalises each stored name on every call.
        var normalized = OcrTextNormalizer.Normalize(name);
        return all.FirstOrDefault(b =>
                   string.Equals(b.DisplayName, name, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(b =>
                   string.Equals(OcrTextNormalizer.Normalize(b.DisplayName), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private SessionBinding ReuseExisting(SessionBinding existing, string name, SessionBinding? currentBound)
    {
        // 旧会话原来就绑在这块区域上，且新旧名相似 —— 这是改名而不是换了一个群，
        // 把它吸收进已有的同名会话。
        if (currentBound is not null
            && !string.Equals(currentBound.Id, existing.Id, StringComparison.OrdinalIgnoreCase)
            && OcrDisplayNameMatcher.Similarity(currentBound.DisplayName, name) >= RenameSimilarity)
        {
            // The previous binding is deleted and its memos move to existing. With a similarity of
            // 0.5, for example, it is left alone here, though MergeSynonyms may still absorb it.
            Absorb(existing.Id, currentBound);
        }

        // Only an ordinal-equal name skips the rename. A difference only in case or normalisation
        // is renamed to the new exact spelling.
        if (string.Equals(existing.DisplayName, name, StringComparison.Ordinal))
            return _sessions.GetById(existing.Id) ?? existing;

        var oldName = existing.DisplayName;
        try
        {
            var renamed = _sessions.Rename(existing.Id, name);
            // The old name becomes an alias, so a later OCR of the previous title still finds this
            // binding.
            Guard(() => _sessions.AddOcrAlias(renamed.Id, oldName), "记录旧名别名");
            return renamed;
        }
        catch (InvalidOperationException ex)
        {
            // 重命名失败：退回沿用原名称，至少不把群绑到错的地方。
            _warn?.Invoke($"手动绑定：重命名“{oldName}”为“{name}”失败，沿用原名称：{ex.Message}");
            // Only InvalidOperationException from Rename is caught here. Other exceptions
            // propagate out of Resolve.
            return _sessions.GetById(existing.Id) ?? existing;
        }
    }

    private SessionBinding CreateOrRenameCurrent(string name, SessionBinding? currentBound, string signature)
    {
        // 这块区域之前绑的会话名称不同但相似 —— 也按改名处理，直接沿用它的身份。
        if (currentBound is not null
            && !string.Equals(currentBound.DisplayName, name, StringComparison.OrdinalIgnoreCase)
            && OcrDisplayNameMatcher.Similarity(currentBound.DisplayName, name) >= RenameSimilarity)
        {
            var oldName = currentBound.DisplayName;
            try
            {
                // The rename keeps currentBound's id, so its fingerprint, memos and aliases stay
                // attached under the new name.
                var renamed = _sessions.Rename(currentBound.Id, name);
                Guard(() => _sessions.AddOcrAlias(renamed.Id, oldName), "记录旧名别名");
                return renamed;
            }
            catch (InvalidOperationException ex)
            {
                // 改名失败时退回新建会话，至少不丢识别结果。
                _warn?.Invoke("手动绑定：原地改名失败，改为新建会话：" + ex.Message);
            }
        }

        // This is reached when nothing matched, when currentBound is null or below 0.55, or when
        // the rename threw.
        return _sessions.Create(name, signature);
    }

    /// <summary>归一化相同或高度相似的会话吸收进当前绑定。</summary>
    private void MergeSynonyms(SessionBinding binding, string name)
    {
        var normalized = OcrTextNormalizer.Normalize(name);
        foreach (var other in _sessions.LoadAll())
        {
            if (string.Equals(other.Id, binding.Id, StringComparison.OrdinalIgnoreCase))
                continue;

            var sameNormalized = string.Equals(
                OcrTextNormalizer.Normalize(other.DisplayName), normalized, StringComparison.OrdinalIgnoreCase);
            var similar = OcrDisplayNameMatcher.Similarity(other.DisplayName, name) >= MergeSimilarity;
            // Either test alone is enough. The 0.85 threshold is stricter than the 0.55 used for
            // renames.
            if (sameNormalized || similar)
                Absorb(binding.Id, other);
        }
    }

    /// <summary>把 <paramref name="source"/> 的别名并入目标，备忘录改挂到目标名下，再删除来源。</summary>
    private void Absorb(string targetId, SessionBinding source)
    {
        try
        {
            // Aliases are copied first, then memos migrate, and deletion comes last. A failure
            // midway leaves the source binding in place, along with any aliases already copied.
            _sessions.AddOcrAlias(targetId, source.DisplayName);
            foreach (var alias in source.OcrAliases)
                _sessions.AddOcrAlias(targetId, alias);
            _migrateMemos(source.Id, targetId);
            _sessions.Delete(source.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                   || ex is ArgumentException
                                   || ex is SqliteException)
        {
            // 合并失败不影响当前这次识别。
            _warn?.Invoke($"手动绑定：合并会话“{source.DisplayName}”失败（已忽略）：{ex.Message}");
        }
    }

    /// <summary>
    /// Only InvalidOperationException, ArgumentException and SqliteException are reported through
    /// _warn. Any other exception propagates to the caller.
    /// </summary>
    private void Guard(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                   || ex is ArgumentException
                                   || ex is SqliteException)
        {
            _warn?.Invoke($"手动绑定：{what}失败（已忽略）：{ex.Message}");
        }
    }
}
