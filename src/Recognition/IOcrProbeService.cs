/*
 * Runs OCR on a title bitmap or a chat bitmap; Name identifies the service.
 */
using System.Drawing;

namespace selvanex.App.Recognition;

public interface IOcrProbeService
{
    string Name { get; }
    OcrTitleResult ProbeTitle(Bitmap titleBitmap);
    OcrChatResult ProbeChat(Bitmap chatBitmap);
}
