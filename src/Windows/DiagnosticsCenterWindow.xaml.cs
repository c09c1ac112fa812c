using System.Windows;
using selvanex.App.Docking;

namespace selvanex.App.Windows;

/// <summary>检测中心窗口：承载与侧边栏“诊”面板相同的 DiagnosticsPanelView。</summary>
public sealed partial class DiagnosticsCenterWindow : Window
{
    private readonly DiagnosticsPanelView _panel;

    /// <summary>用 <paramref name="controller"/> 的状态建检测中心面板。</summary>
    public DiagnosticsCenterWindow(DockController controller)
    {
        InitializeComponent();
        _panel = new DiagnosticsPanelView(controller);
        PanelHost.Content = _panel;
    }

    /// <summary>
    /// Reloads the panel; the controller calls it on every state change.
    /// </summary>
    public void Refresh() => _panel.Refresh();
}
