using selvanex.App.Memos;

namespace selvanex.App.Docking;

/// <summary>
/// Persisted UI layout and the global-shortcut configuration in one snapshot record.
/// </summary>
public sealed record UiSettings
{
    /// <summary>
    /// Each Min/Max pair below is the inclusive range Normalize clamps the matching property into.
    /// Width, height and gap are signed offsets from the base layout, so negative values shrink it.
    /// </summary>
    public const int MaxWidthAdjustment = 240;
    public const int MinWidthAdjustment = -80;
    public const int MaxHeightAdjustment = 400;
    public const int MinHeightAdjustment = -200;
    public const int MaxGapAdjustment = 60;
    public const int MinGapAdjustment = -40;
    public const int MinCornerRadius = 0;
    public const int MaxCornerRadius = 24;
    /// <summary>
    /// Shared by DockOffsetX and DockOffsetY; the bubble offsets are not clamped.
    /// </summary>
    public const int MaxDockOffset = 1200;
    public const int MinDockOffset = -1200;
    /// <summary>
    /// Used both as the property default and as the fallback when a stored shortcut is blank.
    /// </summary>
    public const string DefaultShortcut = "Ctrl+Shift+W";
    // Default to Ctrl+Shift+S for the "save selected messages to a group" hotkey.
    public const string DefaultSaveSelectedMessageShortcut = "Ctrl+Shift+S";
    // Default to Ctrl+Shift+M for "multi-select messages mode".
    public const string DefaultMultiSelectMessagesShortcut = "Ctrl+Shift+M";

    /// <summary>
    /// Shared instance, which is fine because all properties are init-only.
    /// </summary>
    public static UiSettings Default { get; } = new();

    public DockSide DockSide { get; init; } = DockSide.Left;
    public SidebarExpansionCondition ExpansionCondition { get; init; } =
        SidebarExpansionCondition.AutoWhenPendingTodos;
    public EntryMode EntryMode { get; init; } = EntryMode.EdgeStrip;
    public OpenTrigger OpenTrigger { get; init; } = OpenTrigger.Hover;
    /// <summary>
    /// All adjustments default to zero, meaning the base layout is used unchanged.
    /// </summary>
    public int SidebarWidthAdjustment { get; init; } = 0;
    public int SidebarHeightAdjustment { get; init; } = 0;
    public int GapAdjustment { get; init; } = 0;
    /// <summary>
    /// Lies inside the 0..24 range Normalize enforces.
    /// </summary>
    public int WindowCornerRadius { get; init; } = 10;
    public int BubbleOffsetX { get; init; } = 0;
    public int BubbleOffsetY { get; init; } = 0;
    public int DockOffsetX { get; init; } = 0;
    public int DockOffsetY { get; init; } = 0;
    public string AllMemosShortcut { get; init; } = DefaultShortcut;
    /// <summary>Shortcut to save the currently selected messages into a group.</summary>
    public string SaveSelectedMessageShortcut { get; init; } = DefaultSaveSelectedMessageShortcut;
    /// <summary>Shortcut to toggle "multi-select messages" mode.</summary>
    public string MultiSelectMessagesShortcut { get; init; } = DefaultMultiSelectMessagesShortcut;
    /// <summary>Double-clicking a chat message saves it as a memo.</summary>
    public bool EnableDoubleClickCaptureMessage { get; init; } = true;
    /// <summary>Enables recognition triggered by a click on host chat content.</summary>
    public bool EnableClickTriggeredRecognition { get; init; } = true;
    /// <summary>Enables alerts when the same message matches memo groups in multiple conversations.</summary>
    public bool EnableCrossConversationAssociationAlerts { get; init; } = true;
    /// <summary>Path of the console TODO file to sync to.</summary>
    public string ConsoleTodoSyncPath { get; init; } = string.Empty;
    /// <summary>Enables syncing TODOs to the console file.</summary>
    public bool AutoSyncTodoToConsole { get; init; } = true;
    /// <summary>Smart group naming template pattern, e.g. "{PartnerOrCustomer}-{ProjectOrProduct}-{ChipModel}-{Topic}".</summary>
    public string GroupNamingTemplatePattern { get; init; } = "{PartnerOrCustomer}-{ProjectOrProduct}-{ChipModel}-{Topic}";
    /// <summary>True when the user has opted in to AI-inferred group names.</summary>
    public bool AiNamingEnabled { get; init; } = false;
    /// <summary>Endpoint URL used for AI group naming.</summary>
    public string AiNamingEndpoint { get; init; } = string.Empty;
    /// <summary>Model name passed to the AI endpoint.</summary>
    public string AiNamingModel { get; init; } = DefaultAiNamingModel;
    /// <summary>
    /// Also restores a blank model name in Normalize.
    /// </summary>
    public const string DefaultAiNamingModel = "gpt-4o-mini";
    /// <summary>Write memo export files to the exchange directory.</summary>
    public bool WorkBuddyExchangeEnabled { get; init; } = true;
    /// <summary>Directory for memo export files.</summary>
    public string WorkBuddyExchangeDir { get; init; } = string.Empty;
    /// <summary>Send memo exports to the webhook URL.</summary>
    public bool WorkBuddyWebhookEnabled { get; init; } = false;
    /// <summary>HTTP endpoint for memo export webhook.</summary>
    public string WorkBuddyWebhookUrl { get; init; } = string.Empty;
    /// <summary>Comma-separated host app ids enabled for memo capture.</summary>
    public string EnabledHostAppIds { get; init; } = string.Empty;
    /// <summary>Extra host process names (exe without path), comma-separated.</summary>
    public string CustomHostProcessNames { get; init; } = string.Empty;
    /// <summary>Working directory of the AI agent.</summary>
    public string AgentWorkspaceDir { get; init; } = string.Empty;
    /// <summary>PixPin executable path; empty when not configured.</summary>
    public string PixPinExecutablePath { get; init; } = string.Empty;
    /// <summary>True prefers native ONNX OCR engines.</summary>
    public bool PreferNativeOnnxOcr { get; init; } = true;
    /// <summary>Download missing OCR models automatically.</summary>
    public bool AutoDownloadOcrModels { get; init; } = true;
    /// <summary>
    /// Normalize resets undefined enum values, such as an out-of-range integer read from storage,
    /// back to this default.
    /// </summary>
    public MaximizedLayoutMode MaximizedLayoutMode { get; init; } = MaximizedLayoutMode.ReserveSpace;

    /// <summary>
    /// The webhook counts as enabled only when the flag is set and the URL is non-blank, so a
    /// switched-on webhook with an empty URL is reported as disabled rather than as a broken
    /// target. The exchange flag is passed through as is.
    /// </summary>
    public WorkBuddyOptions ToWorkBuddyOptions() => new(
        WorkBuddyExchangeEnabled,
        WorkBuddyExchangeDir,
        WorkBuddyWebhookEnabled && !string.IsNullOrWhiteSpace(WorkBuddyWebhookUrl),
        WorkBuddyWebhookUrl);

    /// <summary>
    /// Parsing happens on each call; Normalize stores the parsed pattern back, so an unparsable
    /// pattern is replaced by whatever ParseOrDefault returns.
    /// </summary>
    public GroupNamingTemplate ResolveGroupNamingTemplate() =>
        GroupNamingTemplate.ParseOrDefault(GroupNamingTemplatePattern);

    /// <summary>
    /// Returns a copy with every numeric adjustment clamped into its Min/Max range and every string
    /// trimmed, so callers can persist or apply the result without range checks. Null strings
    /// become empty, and the path-like settings also lose surrounding double quotes, as a pasted
    /// quoted path would carry them. For example, a width adjustment of 500 becomes 240 and a
    /// corner radius of -3 becomes 0. Normalizing an already normalized value yields an equal
    /// record.
    /// </summary>
    public UiSettings Normalize() => this with
    {
        SidebarWidthAdjustment = Math.Clamp(SidebarWidthAdjustment, MinWidthAdjustment, MaxWidthAdjustment),
        SidebarHeightAdjustment = Math.Clamp(SidebarHeightAdjustment, MinHeightAdjustment, MaxHeightAdjustment),
        GapAdjustment = Math.Clamp(GapAdjustment, MinGapAdjustment, MaxGapAdjustment),
        WindowCornerRadius = Math.Clamp(WindowCornerRadius, MinCornerRadius, MaxCornerRadius),
        DockOffsetX = Math.Clamp(DockOffsetX, MinDockOffset, MaxDockOffset),
        DockOffsetY = Math.Clamp(DockOffsetY, MinDockOffset, MaxDockOffset),
        AllMemosShortcut = Sanitize(AllMemosShortcut, DefaultShortcut),
        SaveSelectedMessageShortcut = Sanitize(SaveSelectedMessageShortcut, DefaultSaveSelectedMessageShortcut),
        MultiSelectMessagesShortcut = Sanitize(MultiSelectMessagesShortcut, DefaultMultiSelectMessagesShortcut),
        ConsoleTodoSyncPath = (ConsoleTodoSyncPath ?? string.Empty).Trim().Trim('"'),
        GroupNamingTemplatePattern = GroupNamingTemplate
            .ParseOrDefault(GroupNamingTemplatePattern).Pattern,
        AiNamingEndpoint = (AiNamingEndpoint ?? string.Empty).Trim(),
        AiNamingModel = string.IsNullOrWhiteSpace(AiNamingModel) ? DefaultAiNamingModel : AiNamingModel.Trim(),
        WorkBuddyExchangeDir = (WorkBuddyExchangeDir ?? string.Empty).Trim().Trim('"'),
        WorkBuddyWebhookUrl = (WorkBuddyWebhookUrl ?? string.Empty).Trim(),
        EnabledHostAppIds = (EnabledHostAppIds ?? string.Empty).Trim(),
        CustomHostProcessNames = (CustomHostProcessNames ?? string.Empty).Trim(),
        AgentWorkspaceDir = (AgentWorkspaceDir ?? string.Empty).Trim().Trim('"'),
        PixPinExecutablePath = (PixPinExecutablePath ?? string.Empty).Trim().Trim('"'),
        MaximizedLayoutMode = Enum.IsDefined(MaximizedLayoutMode) ? MaximizedLayoutMode : MaximizedLayoutMode.ReserveSpace,
    };

    // Fall back to the given default whenever the shortcut is empty or whitespace.
    private static string Sanitize(string shortcut, string fallback) =>
        string.IsNullOrWhiteSpace(shortcut) ? fallback : shortcut.Trim();
}
