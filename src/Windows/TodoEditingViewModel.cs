using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using selvanex.App.Memos;

namespace selvanex.App.Windows;

public sealed class TodoImageViewModel
{
    public TodoImageViewModel(MemoAttachment attachment, string? path)
    {
        Attachment = attachment;
        Path = path;
        Thumbnail = LoadThumbnail(path);
    }

    public MemoAttachment Attachment { get; }
    public string? Path { get; }
    public System.Windows.Media.ImageSource? Thumbnail { get; }

    /// <summary>
    /// Decodes at a fixed height, and OnLoad reads the file fully during EndInit so the file is not
    /// held open. Freeze makes the image usable from other threads. A null path or any of the
    /// listed failures, including a relative path rejected by the absolute Uri, yields null, while
    /// other exceptions propagate.
    /// </summary>
    internal static System.Windows.Media.ImageSource? LoadThumbnail(string? path, int decodePixelHeight = 112)
    {
        if (path is null)
        {
            return null;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelHeight = decodePixelHeight;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }
}

public sealed class TodoItemViewModel : INotifyPropertyChanged
{
    public const int AutoSaveDelayMs = 800;

    private readonly IAttachmentStore _attachments;
    private readonly Action<TodoItemViewModel> _save;
    private readonly DispatcherTimer _debounce;
    private string _content;
    /// <summary>
    /// Set when there is an unsaved change; Flush clears it before calling the save callback.
    /// </summary>
    private bool _pending;
    private bool _loading;
    private bool _isSelected;

    public TodoItemViewModel(MemoTodo todo, IAttachmentStore attachments, Action<TodoItemViewModel> save)
    {
        _attachments = attachments;
        _save = save;
        Id = todo.Id;
        ScopeKey = todo.ScopeKey;
        UpdatedAt = todo.UpdatedAt;
        _loading = true;
        _content = todo.Content;
        foreach (var attachment in todo.Attachments)
        {
            Images.Add(new(attachment, attachments.ResolvePath(attachment)));
        }
        _loading = false;
        _debounce = new() { Interval = TimeSpan.FromMilliseconds(AutoSaveDelayMs) };
        // Flush stops the timer, so each burst of edits produces one save per tick.
        _debounce.Tick += (_, _) => Flush();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; }
    public string ScopeKey { get; }
    public DateTimeOffset UpdatedAt { get; private set; }
    public ObservableCollection<TodoImageViewModel> Images { get; } = [];
    /// <summary>
    /// Builds a new list on every access.
    /// </summary>
    public IReadOnlyList<MemoAttachment> Attachments => Images.Select(i => i.Attachment).ToList();
    public bool IsEmpty => string.IsNullOrWhiteSpace(Content) && Images.Count == 0;
    public bool HasImages => Images.Count > 0;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public string Content
    {
        get => _content;
        set
        {
            if (_content == value)
            {
                return;
            }

            _content = value;
            OnPropertyChanged();
            // Reloading persisted content must not mark a fresh model as dirty.
            if (!_loading)
            {
                // Restarting the timer makes each edit reset the delay; edits at 0 ms and 500 ms
                // lead to a single save at about 1300 ms.
                _pending = true;
                _debounce.Stop();
                _debounce.Start();
            }
        }
    }

    /// <summary>
    /// Callers can force a pending save through this; it does nothing when nothing is pending.
    /// UpdatedAt is stamped before the callback so the save sees the new time.
    /// </summary>
    public void Flush()
    {
        _debounce.Stop();
        if (!_pending)
        {
            return;
        }

        _pending = false;
        UpdatedAt = DateTimeOffset.Now;
        _save(this);
    }

    public void AddImage(MemoAttachment attachment)
    {
        Images.Add(new(attachment, _attachments.ResolvePath(attachment)));
        OnPropertyChanged(nameof(HasImages));
        // The immediate Flush also saves any text edit still waiting on the timer.
        _pending = true;
        Flush();
    }

    public void RemoveImage(TodoImageViewModel image)
    {
        if (!Images.Remove(image))
        {
            return;
        }

        // The stored attachment is deleted only if the image was actually in the collection, and
        // this happens before the save.
        _attachments.Delete(image.Attachment);
        OnPropertyChanged(nameof(HasImages));
        _pending = true;
        Flush();
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}

public sealed class ArchiveItemViewModel
{
    public ArchiveItemViewModel(ArchivedMemo memo) => Memo = memo;
    public ArchivedMemo Memo { get; }
    public string Summary => MemoOverviewText.BuildSummary(Memo.Content, Memo.Attachments.Count);
    /// <summary>
    /// Converts the archive time to the local time zone before formatting.
    /// </summary>
    public string TimeText => Memo.ArchivedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
}
