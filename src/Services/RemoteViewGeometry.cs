/*
 * Pure geometry for the remote screen view: converts a captured frame's pixel size to a
 * DPI-independent display size with zoom, maps pointer positions in the view element to 0..1
 * fractions of the remote frame for letterboxed (uniform) or stretched (fill) layouts, and decides
 * whether a maximized view should fill. Invalid sizes throw in the size calculation but make the
 * other functions return false.
 */
using System;

namespace RemoteSupport.App.Services;

/// <summary>
/// Sizes are in device-independent units, as produced by CalculatePixelScaledSize.
/// </summary>
public readonly record struct RemoteViewportSize(double Width, double Height);

/// <summary>
/// WPF 표시 크기와 DPI를 계산하며 순수 입력의 기하 계산만 수행하는 정적 함수입니다.
/// 부작용 없이 안전하게 사용할 수 있습니다.
/// </summary>
public static class RemoteViewGeometry {
    /// <summary>
    /// For example, 1920x1080 pixels at DPI scale 1.5 and zoom 1 gives 1280x720; any invalid input
    /// throws with pixelWidth reported as the parameter name.
    /// </summary>
    public static RemoteViewportSize CalculatePixelScaledSize(
        int pixelWidth,
        int pixelHeight,
        double dpiScaleX,
        double dpiScaleY,
        double zoomFactor) {
        if (pixelWidth <= 0
            || pixelHeight <= 0
            || !double.IsFinite(dpiScaleX)
            || !double.IsFinite(dpiScaleY)
            || !double.IsFinite(zoomFactor)
            || dpiScaleX <= 0
            || dpiScaleY <= 0
            || zoomFactor <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));

        return new RemoteViewportSize(
            pixelWidth / dpiScaleX * zoomFactor,
            pixelHeight / dpiScaleY * zoomFactor);
    }

    /// <summary>
    /// DPI 보정 표시 크기의 포인터를 원격 픽셀 비율로 환산합니다.
    /// </summary>
    public static bool TryNormalizeUniformPointer(
        double pointX,
        double pointY,
        double elementWidth,
        double elementHeight,
        int pixelWidth,
        int pixelHeight,
        out double normalizedX,
        out double normalizedY) {
        normalizedX = normalizedY = 0;
        if (!double.IsFinite(pointX)
            || !double.IsFinite(pointY)
            || !double.IsFinite(elementWidth)
            || !double.IsFinite(elementHeight)
            || elementWidth <= 0
            || elementHeight <= 0
            || pixelWidth <= 0
            || pixelHeight <= 0)
            return false;

        // The smaller ratio makes the whole frame fit, centred with bars: a 1920x1080 frame in a
        // 1000x1000 element scales by about 0.521 to 1000x562.5, offset 218.75 from the top.
        var scale = Math.Min(elementWidth / pixelWidth, elementHeight / pixelHeight);
        var contentWidth = pixelWidth * scale;
        var contentHeight = pixelHeight * scale;
        var offsetX = (elementWidth - contentWidth) / 2;
        var offsetY = (elementHeight - contentHeight) / 2;
        // Points in the bars return false, while the content edges count as inside; in the example
        // above y=100 is rejected and (500, 500) maps to (0.5, 0.5).
        if (pointX < offsetX
            || pointX > offsetX + contentWidth
            || pointY < offsetY
            || pointY > offsetY + contentHeight)
            return false;

        // Clamping keeps floating-point rounding at the edges within 0..1.
        normalizedX = Math.Clamp((pointX - offsetX) / contentWidth, 0, 1);
        normalizedY = Math.Clamp((pointY - offsetY) / contentHeight, 0, 1);
        return true;
    }

    /// <summary>
    /// In fill layout the frame is stretched over the whole element, so each fraction is a plain
    /// ratio of the element size, and points outside the element return false.
    /// </summary>
    public static bool TryNormalizeFillPointer(
        double pointX,
        double pointY,
        double elementWidth,
        double elementHeight,
        out double normalizedX,
        out double normalizedY) {
        normalizedX = normalizedY = 0;
        if (!double.IsFinite(pointX)
            || !double.IsFinite(pointY)
            || !double.IsFinite(elementWidth)
            || !double.IsFinite(elementHeight)
            || elementWidth <= 0
            || elementHeight <= 0
            || pointX < 0
            || pointX > elementWidth
            || pointY < 0
            || pointY > elementHeight)
            return false;
        normalizedX = Math.Clamp(pointX / elementWidth, 0, 1);
        normalizedY = Math.Clamp(pointY / elementHeight, 0, 1);
        return true;
    }

    /// <summary>
    /// 최대화 직후 자동 맞춤에서 Fill을 사용할지 판정하는 보수적 순수 함수입니다.
    /// 캡처 프레임 비율과 표시 영역 비율의 차이가 작을 때만 Fill을 켜고, 그 밖에는 Fit을 유지합니다.
    /// </summary>
    public static bool ShouldUseMaximizedSmartFill(
        double viewportWidth,
        double viewportHeight,
        int pixelWidth,
        int pixelHeight) {
        if (!double.IsFinite(viewportWidth)
            || !double.IsFinite(viewportHeight)
            || viewportWidth <= 0
            || viewportHeight <= 0
            || pixelWidth <= 0
            || pixelHeight <= 0)
            return false;

        // A relative ratio of 1 means identical shapes: a 1920x1080 frame in a 1600x1000 viewport
        // gives about 1.11 and fills, while in a 1000x1000 viewport it gives about 1.78 and stays
        // Fit.
        var viewportAspect = viewportWidth / viewportHeight;
        var relativeAspectRatio = (double)pixelWidth / pixelHeight / viewportAspect;
        return relativeAspectRatio >= 0.72 && relativeAspectRatio <= 1.38;
    }
}
