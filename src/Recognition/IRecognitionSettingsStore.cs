/*
 * Loads and saves recognition settings per app id; the return type of Load is non-nullable.
 */
namespace selvanex.App.Recognition;

public interface IRecognitionSettingsStore
{
    RecognitionSettings Load(string appId);
    void Save(string appId, RecognitionSettings settings);
}
