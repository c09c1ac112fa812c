/*
 * Persists a capture region as four ratios (left, top, width, height) in the capture_regions
 * table, with one row per combination of app id, profile key and region kind. Save clamps the
 * settings through CaptureRegionLimits.Clamp and then inserts or overwrites the row for that key.
 * Load reads the row back and clamps it again. Reset deletes the row, so a later Load returns null
 * until something is saved again.
 */
using System;
using selvanex.App.Memos;

namespace selvanex.App.Recognition;

/// <summary>
/// 识别辅助区域的 SQLite persistence.
/// </summary>
public sealed class SqliteCaptureRegionStore : ICaptureRegionStore
{
    private readonly SqliteDatabase _database;

    public SqliteCaptureRegionStore(SqliteDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public CaptureRegionSettings? Load(string appId, string regionKind, string profileKey = CaptureProfileKey.Default)
    {
        var rows = _database.Query(
            """
            SELECT left_ratio, top_ratio, width_ratio, height_ratio
            FROM capture_regions
            WHERE app_id = $app AND profile_key = $profile AND region_kind = $kind
            """,
            reader => new CaptureRegionSettings(
                reader.GetDouble(0),
                reader.GetDouble(1),
                reader.GetDouble(2),
                reader.GetDouble(3)),
            ("$app", appId),
            ("$profile", profileKey),
            ("$kind", regionKind));

        // No row means nothing has been saved or Reset removed it, and callers get null. The
        // upsert in Save keeps at most one row per key, so rows[0] is the only candidate. Clamping
        // on read also limits values that were written to the table by other means.
        return rows.Count == 0 ? null : CaptureRegionLimits.Clamp(rows[0]);
    }

    public void Save(string appId, string regionKind, CaptureRegionSettings settings, string profileKey = CaptureProfileKey.Default)
    {
        // Values are clamped before writing, so the table holds the same range that Load returns.
        var clamped = CaptureRegionLimits.Clamp(settings);
        // ON CONFLICT needs a unique constraint on (app_id, profile_key, region_kind). A second
        // Save for the same key updates the four ratios instead of adding a row.
        _database.Execute(
            """
            INSERT INTO capture_regions(app_id, profile_key, region_kind, left_ratio, top_ratio, width_ratio, height_ratio)
            VALUES($app, $profile, $kind, $left, $top, $width, $height)
            ON CONFLICT(app_id, profile_key, region_kind) DO UPDATE SET
                left_ratio = excluded.left_ratio, top_ratio = excluded.top_ratio,
                width_ratio = excluded.width_ratio, height_ratio = excluded.height_ratio
            """,
            ("$app", appId),
            ("$profile", profileKey),
            ("$kind", regionKind),
            ("$left", clamped.Left),
            ("$top", clamped.Top),
            ("$width", clamped.Width),
            ("$height", clamped.Height));
    }

    public void Reset(string appId, string regionKind, string profileKey = CaptureProfileKey.Default)
    {
        _database.Execute(
            "DELETE FROM capture_regions WHERE app_id = $app AND profile_key = $profile AND region_kind = $kind",
            ("$app", appId),
            ("$profile", profileKey),
            ("$kind", regionKind));
    }
}
