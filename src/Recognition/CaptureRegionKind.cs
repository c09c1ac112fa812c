/*
 * String keys passed as regionKind and profileKey to ICaptureRegionStore.
 */
namespace selvanex.App.Recognition;

public static class CaptureRegionKind
{
    public const string Title = "title";
    public const string Message = "message";
}

public static class CaptureProfileKey
{
    public const string Default = "default";
}
