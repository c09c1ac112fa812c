/*
 * A WPF settings panel that edits a working copy of the controller's settings and hands it to the
 * controller only when Save is pressed. The constructor builds sliders, radio rows, check boxes, a
 * path box and shortcut editors, and each user edit replaces _draft with a `with` copy.
 * LoadFromController goes the other way: it pushes the controller's settings into every control
 * while _loading is set, so those programmatic changes are not written back. Save, reset and
 * cancel all end by reloading from the controller. The blacklist, console to-do, bubble-reset and
 * clear-data buttons call the controller at once and bypass the draft.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using selvanex.App.Docking;
using selvanex.App.Localization;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

/// <summary>
/// Built entirely in code, with no XAML; the constructor must finish before LoadFromController can
/// run, because loading touches every control field.
/// </summary>
public sealed class SettingsPanelView : UserControl
{
    private readonly DockController _controller;
    /// <summary>
    /// A random 32-character hex prefix for radio group names, so the groups of this instance
    /// cannot merge with those of another panel in the same window.
    /// </summary>
    private readonly string _groupId = Guid.NewGuid().ToString("N");
    private readonly TextBlock _statusText;
    /// <summary>
    /// Every shortcut row registers here. ToggleRecording uses the list to stop the other rows, and
    /// LoadFromController uses it to refresh the text boxes.
    /// </summary>
    private readonly List<ShortcutEditor> _shortcutEditors = new();

    private readonly CheckBox _associationCheck;
    private readonly CheckBox _doubleClickCheck;
    private readonly CheckBox _clickRecognitionCheck;
    private readonly CheckBox _consoleSyncCheck;
    private readonly TextBox _consolePathBox;
    /// <summary>
    /// Keyed by "width", "height", "gap" and "radius", the keys BuildSlider registers. SetSlider
    /// with any other key throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, Slider> _sliders = new();
    private readonly Dictionary<string, TextBlock> _sliderValues = new();
    /// <summary>
    /// Each radio is paired with a predicate that says whether it should be checked for a given
    /// settings value; LoadFromController evaluates it against _draft.
    /// </summary>
    private readonly List<(RadioButton Radio, Func<UiSettings, bool> Selected)> _radios = new();

    /// <summary>
    /// The unsaved edit state. Every control handler replaces it with a modified copy, and nothing
    /// reaches the controller until OnSaveClick calls ApplySettings.
    /// </summary>
    private UiSettings _draft;
    /// <summary>
    /// Set only inside LoadFromController. Handlers that also fire on programmatic changes (slider
    /// ValueChanged, radio callbacks, TextChanged) check it and skip writing to _draft.
    /// </summary>
    private bool _loading;

    public SettingsPanelView(DockController controller, bool showCancel)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        // Only a starting value; LoadFromController at the end of the constructor reads the
        // controller's settings again.
        _draft = controller.Settings;

        var stack = new StackPanel();
        stack.Children.Add(UiFactory.SectionTitle(UiText.Get("SettingsWindow_Text_004")));
        // Each slider gets an integer range and a setter for one field; for example, the width
        // slider spans -80 to 240 and writes SidebarWidthAdjustment.
        stack.Children.Add(BuildSlider("width", UiText.Get("SettingsWindow_Text_005"), -80, 240, v => _draft = _draft with { SidebarWidthAdjustment = v }));
        stack.Children.Add(BuildSlider("height", UiText.Get("SettingsWindow_Text_006"), -200, 400, v => _draft = _draft with { SidebarHeightAdjustment = v }));
        stack.Children.Add(BuildSlider("gap", UiText.Get("SettingsWindow_Text_007"), -40, 60, v => _draft = _draft with { GapAdjustment = v }));
        stack.Children.Add(BuildSlider("radius", UiText.Get("SettingsWindow_Text_008"), 0, 24, v => _draft = _draft with { WindowCornerRadius = v }));

        // Choice registers each radio in _radios with its predicate. BuildChoiceRow then puts the
        // row's radios in their own group.
        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_009"),
            Choice(UiText.Get("SettingsWindow_Content_010"), s => s.DockSide == DockSide.Left, () => _draft = _draft with { DockSide = DockSide.Left }),
            Choice(UiText.Get("SettingsWindow_Content_011"), s => s.DockSide == DockSide.Right, () => _draft = _draft with { DockSide = DockSide.Right })));

        // Group names are built from the row label, so this row's two radios are exclusive only
        // with each other, not with the dock-side row above.
        stack.Children.Add(BuildChoiceRow("微信最大化时",
            Choice("让出空间（推荐）", s => s.MaximizedLayoutMode == MaximizedLayoutMode.ReserveSpace, () => _draft = _draft with { MaximizedLayoutMode = MaximizedLayoutMode.ReserveSpace }),
            Choice("覆盖在微信上", s => s.MaximizedLayoutMode == MaximizedLayoutMode.Overlay, () => _draft = _draft with { MaximizedLayoutMode = MaximizedLayoutMode.Overlay })));
        stack.Children.Add(UiFactory.Text(
            "让出空间：微信 + 侧边栏合起来铺满全屏。期间同一显示器上其它最大化窗口也会让出侧边栏宽度；微信还原、最小化或侧边栏收起后自动恢复。",
            fontSize: 11,
            colorHex: "#9CA3AF",
            wrap: true,
            margin: new Thickness(0, 0, 0, 8)));

        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_012"),
            Choice(UiText.Get("SettingsWindow_Content_013"), s => s.ExpansionCondition == SidebarExpansionCondition.AlwaysExpanded, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AlwaysExpanded }),
            Choice(UiText.Get("SettingsWindow_Content_014"), s => s.ExpansionCondition == SidebarExpansionCondition.AlwaysCollapsed, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AlwaysCollapsed }),
            Choice(UiText.Get("SettingsWindow_Content_015"), s => s.ExpansionCondition == SidebarExpansionCondition.AutoWhenPendingTodos, () => _draft = _draft with { ExpansionCondition = SidebarExpansionCondition.AutoWhenPendingTodos })));

        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_016"),
            Choice(UiText.Get("SettingsWindow_Content_017"), s => s.EntryMode == EntryMode.Bubble, () => _draft = _draft with { EntryMode = EntryMode.Bubble }),
            Choice(UiText.Get("SettingsWindow_Content_018"), s => s.EntryMode == EntryMode.EdgeStrip, () => _draft = _draft with { EntryMode = EntryMode.EdgeStrip })));

        stack.Children.Add(BuildChoiceRow(UiText.Get("SettingsWindow_Text_019"),
            Choice(UiText.Get("SettingsWindow_Content_020"), s => s.OpenTrigger == OpenTrigger.Hover, () => _draft = _draft with { OpenTrigger = OpenTrigger.Hover }),
            Choice(UiText.Get("SettingsWindow_Content_021"), s => s.OpenTrigger == OpenTrigger.Click, () => _draft = _draft with { OpenTrigger = OpenTrigger.Click }),
            Choice(UiText.Get("SettingsWindow_Content_022"), s => s.OpenTrigger == OpenTrigger.DoubleClick, () => _draft = _draft with { OpenTrigger = OpenTrigger.DoubleClick })));

        // The handler is on Click rather than Checked. Setting IsChecked in LoadFromController
        // does not raise Click, so this handler needs no _loading check; the same holds for the
        // other check boxes.
        _associationCheck = new CheckBox
        {
            Content = UiText.Get("SettingsWindow_Content_023"),
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 6),
            Foreground = UiFactory.Brush("#374151")
        };
        _associationCheck.Click += (_, _) => _draft = _draft with { EnableCrossConversationAssociationAlerts = _associationCheck.IsChecked == true };
        stack.Children.Add(_associationCheck);
        stack.Children.Add(UiFactory.Row(UiFactory.Button(UiText.Get("SettingsWindow_Content_024"), OnBlacklistClick, "SecondaryButtonStyle")));

        stack.Children.Add(UiFactory.SectionTitle(UiText.Get("SettingsWindow_Text_001")));
        // Each shortcut row gets a reader and a writer for one settings field, so ShortcutEditor
        // can stay generic.
        stack.Children.Add(BuildShortcutEditor("所有备忘", s => s.AllMemosShortcut, (s, text) => s with { AllMemosShortcut = text }));
        stack.Children.Add(BuildShortcutEditor("摘录选中", s => s.SaveSelectedMessageShortcut, (s, text) => s with { SaveSelectedMessageShortcut = text }));
        stack.Children.Add(BuildShortcutEditor("多选记录", s => s.MultiSelectMessagesShortcut, (s, text) => s with { MultiSelectMessagesShortcut = text }));
        stack.Children.Add(UiFactory.Text(UiText.Get("SettingsWindow_Text_002"), fontSize: 11, colorHex: "#9CA3AF", wrap: true, margin: new Thickness(0, 0, 0, 8)));
        _doubleClickCheck = new CheckBox
        {
            Content = "双击微信记录自动保存到备忘",
            ToolTip = "在微信聊天区双击一段文字，会自动复制并保存为一条备忘",
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = UiFactory.Brush("#374151")
        };
        _doubleClickCheck.Click += (_, _) => _draft = _draft with { EnableDoubleClickCaptureMessage = _doubleClickCheck.IsChecked == true };
        stack.Children.Add(_doubleClickCheck);
        _clickRecognitionCheck = new CheckBox
        {
            Content = "点击微信会话列表后自动识别并绑定",
            ToolTip = "仅在你点击微信左侧会话列表后，延迟约 0.3 秒在后台识别当前对话标题；只使用点击位置，不记录键盘输入，也不向微信发送任何内容",
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = UiFactory.Brush("#374151")
        };
        _clickRecognitionCheck.Click += (_, _) => _draft = _draft with { EnableClickTriggeredRecognition = _clickRecognitionCheck.IsChecked == true };
        stack.Children.Add(_clickRecognitionCheck);

        stack.Children.Add(UiFactory.SectionTitle("控制台待办同步"));
        _consoleSyncCheck = new CheckBox
        {
            Content = "加入汇总 To-Do 时自动同步到控制台待办文件",
            ToolTip = "每次加入汇总 To-Do 都会更新 exports\\todo 下的 console_todo.md 与 todo.json；填写了下方路径时，还会按条目标识幂等写入该文件。只写本机文件，不联网。",
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
            Foreground = UiFactory.Brush("#374151")
        };
        _consoleSyncCheck.Click += (_, _) => _draft = _draft with { AutoSyncTodoToConsole = _consoleSyncCheck.IsChecked == true };
        stack.Children.Add(_consoleSyncCheck);

        // Unlike the check boxes, TextChanged fires for programmatic text as well. That is why its
        // handler checks _loading.
        _consolePathBox = new TextBox
        {
            Width = 260,
            Padding = new Thickness(6, 3, 6, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "你的控制台工具待办文件的绝对路径，如 D:\\work\\todo\\todo.txt；留空则只写默认位置"
        };
        // Typing and OnBrowseConsoleTodoClick both end up here, so a browsed path reaches _draft
        // through this handler.
        _consolePathBox.TextChanged += (_, _) =>
        {
            if (!_loading)
            {
                _draft = _draft with { ConsoleTodoSyncPath = _consolePathBox.Text };
            }
        };
        stack.Children.Add(UiFactory.Text("控制台待办文件（留空使用默认 console_todo.md）",
            fontSize: 11, colorHex: "#6B7280", wrap: true, margin: new Thickness(0, 0, 0, 4)));
        stack.Children.Add(UiFactory.Row(_consolePathBox));
        stack.Children.Add(UiFactory.Row(
            UiFactory.Button("浏览…", OnBrowseConsoleTodoClick, "SecondaryButtonStyle"),
            UiFactory.Button("同步并打开", OnOpenConsoleTodoClick, "SecondaryButtonStyle", null,
                "把全部汇总待办完整同步到该文件并用默认程序打开"),
            UiFactory.Button("复制CLI命令", OnCopyConsoleCommandClick, "SecondaryButtonStyle", null,
                "复制在 PowerShell 中查看该待办文件的命令")));

        // Resetting the bubble position acts on the controller immediately and does not go through
        // the draft or Save.
        stack.Children.Add(UiFactory.Row(UiFactory.Button(UiText.Get("SidebarWindow_Content_060"), (_, _) => _controller.ResetBubblePosition(), "SecondaryButtonStyle", null, UiText.Get("SidebarWindow_ToolTip_061")), UiFactory.Button(UiText.Get("SidebarWindow_Content_058"), OnClearDataClick, "SecondaryButtonStyle", null, UiText.Get("SidebarWindow_ToolTip_059"))));
        _statusText = UiFactory.Text(string.Empty, fontSize: 12, colorHex: "#15803D", wrap: true, margin: new Thickness(0, 4, 0, 6));
        stack.Children.Add(_statusText);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The cancel button exists only when the host asks for it, and it is the only thing that
        // raises CloseRequested.
        if (showCancel)
        {
            actions.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_025"), OnCancelClick, "SecondaryButtonStyle"));
        }
        actions.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_026"), OnResetClick, "SecondaryButtonStyle"));
        actions.Children.Add(UiFactory.Button(UiText.Get("SettingsWindow_Content_027"), OnSaveClick, "PrimaryButtonStyle", new Thickness(0)));
        stack.Children.Add(actions);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        // Must stay last, because LoadFromController dereferences every control field assigned
        // above.
        LoadFromController();
    }

    /// <summary>
    /// Raised only from OnCancelClick; the host decides what closing means.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Discards any unsaved draft and makes every control match the controller's current settings.
    /// It also takes shortcut rows out of recording mode.
    /// </summary>
    public void LoadFromController()
    {
        _draft = _controller.Settings;
        // The finally block clears the flag even if a setter throws, so later user edits are not
        // silently ignored.
        _loading = true;
        try
        {
            SetSlider("width", _draft.SidebarWidthAdjustment);
            SetSlider("height", _draft.SidebarHeightAdjustment);
            SetSlider("gap", _draft.GapAdjustment);
            SetSlider("radius", _draft.WindowCornerRadius);
            foreach (var (radio, selected) in _radios)
            {
                // Each radio is checked by its own predicate. In a row, only the radio matching
                // the current enum value should turn on.
                radio.IsChecked = selected(_draft);
            }
            _associationCheck.IsChecked = _draft.EnableCrossConversationAssociationAlerts;
            _doubleClickCheck.IsChecked = _draft.EnableDoubleClickCaptureMessage;
            _clickRecognitionCheck.IsChecked = _draft.EnableClickTriggeredRecognition;
            _consoleSyncCheck.IsChecked = _draft.AutoSyncTodoToConsole;
            _consolePathBox.Text = _draft.ConsoleTodoSyncPath;
            foreach (var editor in _shortcutEditors)
            {
                editor.Box.Text = editor.Read(_draft);
                // Restores each row button's caption and ends any recording left over from before
                // the reload.
                StopRecording(editor);
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private FrameworkElement BuildSlider(string key, string label, int min, int max, Action<int> onChanged)
    {
        // Snapping to ticks of 1 keeps values integral, so the (int) casts below do not drop a
        // fraction the user chose.
        var slider = new Slider { Minimum = min, Maximum = max, Width = 180, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        var value = UiFactory.Text("0", fontSize: 12, colorHex: "#6B7280", margin: new Thickness(8, 0, 0, 0), wrap: false);
        value.Width = 36;
        value.VerticalAlignment = VerticalAlignment.Center;
        // The numeric label is updated for every change, including programmatic ones, but _draft
        // changes only for user drags.
        slider.ValueChanged += (_, e) =>
        {
            value.Text = ((int)e.NewValue).ToString();
            if (!_loading)
            {
                onChanged((int)e.NewValue);
            }
        };
        // A duplicate key would overwrite the earlier entry, leaving the first slider unreachable
        // by SetSlider.
        _sliders[key] = slider;
        _sliderValues[key] = value;
        var title = UiFactory.Text(label, fontSize: 12, wrap: false);
        title.Width = 72;
        title.VerticalAlignment = VerticalAlignment.Center;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(title);
        panel.Children.Add(slider);
        panel.Children.Add(value);
        return panel;
    }

    private void SetSlider(string key, int value)
    {
        // WPF raises no ValueChanged when the new Value equals the old one, so the label is also
        // written directly on the next line.
        _sliders[key].Value = value;
        _sliderValues[key].Text = value.ToString();
    }

    private RadioButton Choice(string text, Func<UiSettings, bool> isSelected, Action onSelected)
    {
        // The selection callback is wrapped so that radios checked by LoadFromController do not
        // write to _draft.
        var radio = UiFactory.Radio(text, _groupId, false, () =>
        {
            if (!_loading)
            {
                onSelected();
            }
        });
        // Registered so that LoadFromController can recheck the radio from _draft later.
        _radios.Add((radio, isSelected));
        return radio;
    }

    private StackPanel BuildChoiceRow(string label, params RadioButton[] choices)
    {
        // The name is the instance prefix joined with the label by a colon. Two rows with
        // identical labels would therefore share one group.
        var groupName = _groupId + ":" + label;
        var panel = new WrapPanel { MaxWidth = 300 };
        foreach (var choice in choices)
        {
            // Replaces whatever group name the radio was created with, so grouping is decided per
            // row here.
            choice.GroupName = groupName;
            choice.Margin = new Thickness(0, 0, 14, 4);
            panel.Children.Add(choice);
        }
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        var title = UiFactory.Text(label, fontSize: 12, wrap: false);
        title.Width = 72;
        title.VerticalAlignment = VerticalAlignment.Top;
        stack.Children.Add(title);
        stack.Children.Add(panel);
        return stack;
    }

    private StackPanel BuildShortcutEditor(string label, Func<UiSettings, string> read, Func<UiSettings, string, UiSettings> write)
    {
        // Read-only, so keystrokes never edit the text. Shortcuts are captured in PreviewKeyDown
        // and the box shows only the formatted result.
        var box = new TextBox
        {
            Width = 160,
            IsReadOnly = true,
            Padding = new Thickness(6, 3, 6, 3),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Created with an empty handler because the real Click handler needs the editor object,
        // which does not exist yet; it is attached below.
        var button = UiFactory.Button(UiText.Get("SettingsWindow_Content_003"), (_, _) => { }, "SecondaryButtonStyle");
        var editor = new ShortcutEditor(box, button, read, write);
        _shortcutEditors.Add(editor);

        box.PreviewKeyDown += (_, e) => OnShortcutKeyDown(editor, e);
        button.Click += (_, _) => ToggleRecording(editor);

        var title = UiFactory.Text(label, fontSize: 12, wrap: false);
        title.Width = 64;
        title.VerticalAlignment = VerticalAlignment.Center;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        panel.Children.Add(title);
        panel.Children.Add(box);
        panel.Children.Add(button);
        return panel;
    }

    /// <summary>
    /// Stops every row, including this one, then restarts this row only if it was idle. Clicking a
    /// recording row's button cancels it, and at most one row records at a time.
    /// </summary>
    private void ToggleRecording(ShortcutEditor editor)
    {
        var wasRecording = editor.Recording;
        foreach (var other in _shortcutEditors)
        {
            StopRecording(other);
        }
        if (wasRecording)
        {
            return;
        }
        editor.Recording = true;
        editor.Button.Content = "按下组合键…";
        // Focus is required so that the next key press reaches this box's PreviewKeyDown.
        _ = editor.Box.Focus();
    }

    private static void StopRecording(ShortcutEditor editor)
    {
        editor.Recording = false;
        editor.Button.Content = UiText.Get("SettingsWindow_Content_003");
    }

    private void OnShortcutKeyDown(ShortcutEditor editor, KeyEventArgs e)
    {
        // When not recording, keys pass through untouched; the box is read-only, so they change
        // nothing.
        if (!editor.Recording)
        {
            return;
        }
        // Marking the key handled while recording stops it from acting normally, for example Tab
        // moving focus or Alt activating a menu.
        e.Handled = true;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; Alt+F arrives
        // as Key.System with SystemKey F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of only a modifier keeps recording active until a main key arrives.
        if (key is Key.None or Key.System or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            // 等待真正按下的主键
            return;
        }

        // Modifiers are read from the keyboard state at the moment of the main key; Ctrl+Shift+M
        // yields Control|Shift with key M.
        var modifiers = Keyboard.Modifiers;
        // A bare key is rejected with a red status, and recording stays on so the user can try
        // again.
        if (modifiers == ModifierKeys.None)
        {
            _statusText.Foreground = UiFactory.Brush("#B91C1C");
            _statusText.Text = "快捷键必须包含修饰键（Ctrl / Shift / Alt / Win）。";
            return;
        }

        var shortcut = GlobalShortcutService.Format(modifiers, key);
        // Only the draft changes here; the shortcut takes effect when Save applies the draft.
        _draft = editor.Write(_draft, shortcut);
        editor.Box.Text = shortcut;
        StopRecording(editor);
        _statusText.Text = string.Empty;
    }

    private void OnBlacklistClick(object sender, RoutedEventArgs e)
    {
        // The blacklist is saved straight to the controller. A null result from the editor dialog
        // leaves the blacklist and status untouched.
        var saved = AssociationBlacklistEditor.Edit(Window.GetWindow(this), _controller.GetBlacklistCustomWords());
        if (saved != null)
        {
            _controller.SaveBlacklist(saved);
            ShowStatus("关联提醒黑名单已保存。", true);
        }
    }

    /// <summary>
    /// Built from the draft rather than the saved settings, so the console buttons use the check
    /// box and path as currently shown, even before Save.
    /// </summary>
    private ConsoleTodoSyncOptions DraftConsoleOptions()
    {
        return new ConsoleTodoSyncOptions(_draft.AutoSyncTodoToConsole, _draft.ConsoleTodoSyncPath);
    }

    private void OnBrowseConsoleTodoClick(object sender, RoutedEventArgs e)
    {
        // CheckFileExists is off so the user can type a name for a file that does not exist yet.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择控制台待办文件（可选已有文件，或输入新文件名）",
            CheckFileExists = false,
            Filter = "待办文件 (*.md;*.txt)|*.md;*.txt|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            // Setting Text raises TextChanged, which copies the path into _draft.
            _consolePathBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Only InvalidOperationException and IOException are turned into a status message; other
    /// exception types leave this async void handler uncaught.
    /// </summary>
    private async void OnOpenConsoleTodoClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _controller.OpenConsoleTodoAsync(DraftConsoleOptions());
            ShowStatus(result.Message, result.Success);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            ShowStatus("打开控制台待办失败：" + ex.Message, false);
        }
    }

    private void OnCopyConsoleCommandClick(object sender, RoutedEventArgs e)
    {
        // A null path means no usable path; the controller's error is shown, or a generic message
        // if it gave none.
        var (path, error) = _controller.TryGetConsoleTodoPath(DraftConsoleOptions());
        if (path == null)
        {
            ShowStatus(error ?? "无法确定控制台待办文件路径。", false);
            return;
        }
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard;
            // that is reported instead of propagating.
            Clipboard.SetText(ConsoleTodoCommand.Build(path));
            ShowStatus("已复制 CLI 命令。", true);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            ShowStatus("复制失败（剪贴板被占用）：" + ex.Message, false);
        }
    }

    private void OnClearDataClick(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes, including closing the box, aborts before anything is deleted.
        if (MessageBox.Show(Window.GetWindow(this),
                "将清空全部备忘、历史存档、会话绑定与图片附件，且无法恢复。是否继续？", UiText.Get("SidebarWindow_Text_110"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Runs immediately. A null return means success, and any string is shown as the failure
        // message.
        var error = _controller.ClearAllData();
        ShowStatus(error ?? "本地数据已清空。", error == null);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // 保留拖动得到的气泡、侧边栏右缘或微信依附锚点（设置里未直接编辑）
        var dragged = _controller.Settings;
        // The panel never edits these offsets, and the draft may hold old ones from load time.
        // Copying the controller's current values keeps a bubble or dock position dragged
        // meanwhile from being reverted by Save.
        _draft = _draft with
        {
            BubbleOffsetX = dragged.BubbleOffsetX,
            BubbleOffsetY = dragged.BubbleOffsetY,
            DockOffsetX = dragged.DockOffsetX,
            DockOffsetY = dragged.DockOffsetY
        };
        // Returns null on success or an error message.
        var error = _controller.ApplySettings(_draft);
        if (error != null)
        {
            ShowStatus(error, false);
            // On failure the draft is discarded and the controls show what the controller still
            // holds. The error status set just before survives, because loading never touches
            // _statusText.
            LoadFromController();
            return;
        }
        // Reloading after success makes the controls show the settings exactly as the controller
        // now stores them.
        LoadFromController();
        ShowStatus("设置已保存。", true);
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Resets the controller's settings at once, without Save, and reloads so the controls show
        // the defaults.
        _controller.ResetSettings();
        LoadFromController();
        ShowStatus("已恢复默认设置。", true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Reloading first throws away unsaved edits, so the panel shows saved settings when it is
        // next shown.
        LoadFromController();
        CloseRequested?.Invoke();
    }

    private void ShowStatus(string message, bool success)
    {
        // Green for success, red for failure; OnShortcutKeyDown sets the red colour on its own for
        // its error.
        _statusText.Foreground = UiFactory.Brush(success ? "#15803D" : "#B91C1C");
        _statusText.Text = message;
    }

    /// <summary>
    /// One shortcut row: its text box and button, the reader and writer for its settings field, and
    /// whether it is capturing keys.
    /// </summary>
    private sealed class ShortcutEditor
    {
        public ShortcutEditor(TextBox box, Button button, Func<UiSettings, string> read, Func<UiSettings, string, UiSettings> write)
        {
            Box = box;
            Button = button;
            Read = read;
            Write = write;
        }

        public TextBox Box { get; }
        public Button Button { get; }
        public Func<UiSettings, string> Read { get; }
        public Func<UiSettings, string, UiSettings> Write { get; }
        /// <summary>
        /// Changed only by ToggleRecording and StopRecording; OnShortcutKeyDown reads it to decide
        /// whether to capture a key.
        /// </summary>
        public bool Recording { get; set; }
    }
}
