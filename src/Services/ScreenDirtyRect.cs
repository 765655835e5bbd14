using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Changed rectangle in the actual captured pixel space. Empty rectangles are rejected
/// as invalid.
/// </summary>
public readonly record struct ScreenDirtyRect(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int X,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int Y,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int Width,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int Height)
{
    [JsonIgnore]
    public bool IsValid => Width > 0 && Height > 0 && X >= 0 && Y >= 0;

    /// <summary>
    /// The long sums keep X + Width from overflowing int. Edges are exclusive: X 1900 with Width 20
    /// fits width 1920. A non-positive surface rejects every rectangle.
    /// </summary>
    public bool IsWithinBounds(int surfaceWidth, int surfaceHeight) =>
        IsValid &&
        surfaceWidth > 0 &&
        surfaceHeight > 0 &&
        (long)X + Width <= surfaceWidth &&
        (long)Y + Height <= surfaceHeight;

    /// <summary>
    /// Upper bound on the dirty rectangles carried by one frame patch.
    /// </summary>
    public const int MaxPerFrame = 16;
}
