namespace VelleTix.utils;

/// <summary>
/// An open note as cloud sync sees it (NoteWindow implements it).
/// </summary>
internal interface ICloudNote
{
    string FilePath { get; }
    bool IsImeComposing { get; }
    bool SaveCurrentNoteSafe();
    void ReloadCloud();
    void DiscardAndClose();
    void Close();
}
