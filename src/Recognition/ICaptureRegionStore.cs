/*
 * Keeps capture region settings per app id, region kind and profile key; profileKey defaults to
 * CaptureProfileKey.Default.
 */
namespace selvanex.App.Recognition;

public interface ICaptureRegionStore
{
    /// <summary>
    /// The return type is nullable, so callers must handle null.
    /// </summary>
    CaptureRegionSettings? Load(string appId, string regionKind, string profileKey = CaptureProfileKey.Default);
    void Save(string appId, string regionKind, CaptureRegionSettings settings, string profileKey = CaptureProfileKey.Default);
    void Reset(string appId, string regionKind, string profileKey = CaptureProfileKey.Default);
}
