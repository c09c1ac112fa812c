/*
 * Keeps each app's recognition settings as one JSON string in the database's key/value state, not
 * in a table of its own. Save normalizes the settings before serializing. Load returns
 * RecognitionSettings.Default when the state is blank or the JSON fails to parse, and otherwise
 * normalizes the deserialized object.
 */
using System;
using System.Text.Json;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App.Recognition;

/// <summary>
/// 识别调优设置的 SQLite 存储（<see cref="SqliteDatabase.GetState"/>）。
///
/// 设计说明：
/// - 不起新表——每个应用只落一行 JSON 状态；脏数据靠
///   `RecognitionSettings.Normalize` 在反序列化后收口。
/// - 反序列化失败按默认值回落且记一行诊断——一行坏数据不能把识别管线拖死。
/// </summary>
public sealed class SqliteRecognitionSettingsStore : IRecognitionSettingsStore
{
    private readonly SqliteDatabase _database;

    public SqliteRecognitionSettingsStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public RecognitionSettings Load(string appId)
    {
        var json = _database.GetState(Key(appId));
        if (string.IsNullOrWhiteSpace(json))
        {
            return RecognitionSettings.Default;
        }

        try
        {
            // The JSON literal null deserializes to null, which falls back to Default. Only
            // JsonException is caught, so other exceptions reach the caller.
            return (JsonSerializer.Deserialize<RecognitionSettings>(json) ?? RecognitionSettings.Default).Normalize();
        }
        catch (JsonException exception)
        {
            WindowDiagnosticLogger.Instance.Warn($"识别设置解析失败，已使用默认值：{exception.Message}");
            return RecognitionSettings.Default;
        }
    }

    public void Save(string appId, RecognitionSettings settings)
    {
        // Normalizing before writing means the stored JSON already holds values in range.
        _database.SetState(Key(appId), JsonSerializer.Serialize(settings.Normalize()));
    }

    /// <summary>
    /// Prefixing the app id keeps these entries apart from other state keys. For example, app id
    /// "abc" becomes "recognition_settings:abc".
    /// </summary>
    private static string Key(string appId) => "recognition_settings:" + appId;
}
