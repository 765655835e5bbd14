/*
 * Carries one decoded client input as an immutable record whose Kind decides which of the other
 * properties matter. Each static factory sets Kind together with only the fields that kind uses,
 * so every other field keeps its default.
 */
namespace RemoteSupport.App.Services;

/// <summary>
/// Decoded client input.
/// All motion coordinates are normalized to the shared remote screen.
/// </summary>
public sealed record RemoteInputEvent
{
    /// <summary>
    /// Kind is required and is always written when serialized, so every event states which fields
    /// apply.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public required RemoteInputKind Kind { get; init; }

    /// <summary>
    /// Only the three mouse factories set this and NormalizedY; both stay 0 for key and text
    /// events.
    /// </summary>
    public double NormalizedX { get; init; }

    public double NormalizedY { get; init; }

    public RemoteMouseButton MouseButton { get; init; }

    public bool IsButtonDown { get; init; }

    /// <summary>
    /// Only MouseWheel sets this, and the factory passes its sign through unchanged.
    /// </summary>
    public int WheelDelta { get; init; }

    public int VirtualKey { get; init; }

    public bool IsKeyDown { get; init; }

    /// <summary>
    /// The mouse and key factories leave this null; only the two text factories set it.
    /// </summary>
    public string Text { get; init; }

    /// <summary>
    /// Number of text elements to delete before inserting <see cref="Text"/>.
    /// Zero preserves ordinary Unicode input.
    /// </summary>
    public int DeleteTextElements { get; init; }

    public static RemoteInputEvent MouseMove(double x, double y) =>
        new()
        {
            Kind = RemoteInputKind.MouseMove,
            NormalizedX = x,
            NormalizedY = y
        };

    public static RemoteInputEvent MouseButtonEvent(
        double x,
        double y,
        RemoteMouseButton button,
        bool isDown) =>
        new()
        {
            Kind = RemoteInputKind.MouseButton,
            NormalizedX = x,
            NormalizedY = y,
            MouseButton = button,
            IsButtonDown = isDown
        };

    public static RemoteInputEvent MouseWheel(double x, double y, int delta) =>
        new()
        {
            Kind = RemoteInputKind.MouseWheel,
            NormalizedX = x,
            NormalizedY = y,
            WheelDelta = delta
        };

    public static RemoteInputEvent Key(int virtualKey, bool isDown) =>
        new()
        {
            Kind = RemoteInputKind.Key,
            VirtualKey = virtualKey,
            IsKeyDown = isDown
        };

    public static RemoteInputEvent UnicodeText(string text) =>
        new()
        {
            Kind = RemoteInputKind.UnicodeText,
            Text = text
        };

    /// <summary>
    /// Combines deletion and insertion in one event; with a count of 0 it carries the same data as
    /// UnicodeText apart from Kind.
    /// </summary>
    public static RemoteInputEvent ReplaceUnicodeText(
        int deleteTextElements,
        string text) =>
        new()
        {
            Kind = RemoteInputKind.ReplaceUnicodeText,
            DeleteTextElements = deleteTextElements,
            Text = text
        };
}
