/*
 * Stores UI settings as one JSON string under a fixed state key in the database, normalising the
 * settings on both load and save.
 */
using System.Text.Json;
using selvanex.App.Infrastructure;
using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// 用户偏好的 SQLite 持久化实现。
public sealed class SqliteUiSettingsStore : IUiSettingsStore
{
    public const string StateKey = "ui_settings";
    private readonly SqliteDatabase _database;

    public SqliteUiSettingsStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public UiSettings Load()
    {
        var json = _database.GetState(StateKey);
        // A missing or blank state returns defaults without parsing.
        if (string.IsNullOrWhiteSpace(json))
            return UiSettings.Default;

        try
        {
            // A JSON null literal deserializes to null and falls back to defaults. Only
            // JsonException is caught, so other errors propagate.
            return (JsonSerializer.Deserialize<UiSettings>(json) ?? UiSettings.Default).Normalize();
        }
        catch (JsonException exception)
        {
            WindowDiagnosticLogger.Instance.Warn($"界面设置解析失败，已使用默认值：{exception.Message}");
            return UiSettings.Default;
        }
    }

    public void Save(UiSettings settings)
    {
        _database.SetState(StateKey, JsonSerializer.Serialize(settings.Normalize()));
    }
}
