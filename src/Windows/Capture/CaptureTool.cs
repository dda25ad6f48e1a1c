namespace VelleTix.Windows.Capture;

/// <summary>
/// The commands of the capture toolbar, handed back through CaptureSelection's completion.
/// </summary>
internal enum CaptureTool
{
    Rectangle, Arrow, Pen, Mosaic, Text, Undo, Previous, Next, PickColor, Ocr, Translate, Pin, Insert,
    Copy, Save, SaveDefault, Edit, Confirm, Cancel, Destroy
}
