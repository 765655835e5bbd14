namespace RemoteSupport.App.Services;

/// <summary>
/// Per-stream record of the cursor shape the operator last received, so a frame carries a shape
/// only when it changed. It is advanced only after the frame that carried the shape was written.
/// </summary>
internal sealed class CursorSyncState
{
    public string? LastSentShape { get; set; }
}
