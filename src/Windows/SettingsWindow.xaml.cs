/*
 * Hosts a SettingsPanelView bound to the given DockController. The panel's close request closes
 * the window, and Refresh reloads the panel from the controller.
 */
using System.Windows;
using System.Windows.Controls;
using selvanex.App.Docking;

namespace selvanex.App.Windows;

public partial class SettingsWindow : Window
{
    private readonly SettingsPanelView _panel;

    public SettingsWindow(DockController controller)
    {
        InitializeComponent();
        _panel = new SettingsPanelView(controller, true);
        _panel.CloseRequested += Close;
        PanelHost.Content = _panel;
    }

    public void Refresh() => _panel.LoadFromController();
}
