/*
 * Describes one rectangular block of pixels copied from a source corner to a destination corner on
 * a shared surface. It offers a shape check and a bounds check for callers to apply before use,
 * and a patch may carry at most MaxPerPatch such copies.
 */
using System.Text.Json.Serialization;

namespace RemoteSupport.App.Services;

/// <summary>
/// Explicit desktop-to-desktop motion in the shared capture coordinate space.
/// </summary>
public readonly record struct DesktopCopyRect(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int SourceX,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int SourceY,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int DestinationX,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int DestinationY,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int Width,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] int Height)
{
    /// <summary>
    /// A copy whose source and destination coincide moves nothing, so it counts as invalid even
    /// when its size is positive.
    /// </summary>
    [JsonIgnore] public bool IsValid =>
        Width > 0 &&
        Height > 0 &&
        SourceX >= 0 &&
        SourceY >= 0 &&
        DestinationX >= 0 &&
        DestinationY >= 0 &&
        (SourceX != DestinationX || SourceY != DestinationY);

    /// <summary>
    /// The long casts stop the sums from overflowing: SourceX = 2147483000 with Width = 1000 would
    /// wrap negative as an int and pass, but as a long it exceeds any surface width.
    /// </summary>
    public bool IsWithinBounds(int surfaceWidth, int surfaceHeight) =>
        IsValid &&
        surfaceWidth > 0 &&
        surfaceHeight > 0 &&
        (long)SourceX + Width <= surfaceWidth &&
        (long)SourceY + Height <= surfaceHeight &&
        (long)DestinationX + Width <= surfaceWidth &&
        (long)DestinationY + Height <= surfaceHeight;

    /// <summary>
    /// Maximum number of explicit motions carried by one patch.
    /// </summary>
    public const int MaxPerPatch = 32;
}
