/*
 * Reads and writes the whole UiSettings object in one call; the return type of Load is
 * non-nullable.
 */
namespace selvanex.App.Docking;

public interface IUiSettingsStore
{
    UiSettings Load();
    void Save(UiSettings settings);
}
