/*
 * Saves image bytes as an attachment, resolves its path, or deletes it; the extension defaults to
 * ".png".
 */
namespace selvanex.App.Memos;

public interface IAttachmentStore
{
    MemoAttachment Save(byte[] imageBytes, string extension = ".png");
    string ResolvePath(MemoAttachment attachment);
    void Delete(MemoAttachment attachment);
}
