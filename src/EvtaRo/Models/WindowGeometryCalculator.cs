using System;
using System.Drawing;

namespace EvtaRo.Models;

/// <summary>
/// Calculates native-pixel top-level window bounds from DIP requests,
/// the Windows DPI and the work area.
/// </summary>
public static class WindowGeometryCalculator
{
    /// <summary>
    /// Windows treats 96 DPI as 100% scaling, so Scale is the identity there.
    /// </summary>
    public const int DefaultDpi = 96;

    /// <param name="requestedOuterDip">A non-positive dimension keeps the minimum size.</param>
    public static Rectangle CalculateBoundsFromOuterSize(Size requestedOuterDip,
        Rectangle workingArea, int dpi, Size minimumSize, Point? explicitLocation = null)
        => CalculateBounds(requestedOuterDip, workingArea, dpi, Size.Empty, minimumSize, explicitLocation);

    /// <summary>
    /// Adds the non-client padding after scaling the content size, so minimum
    /// size and explicit location describe the actual outer frame.
    /// </summary>
    public static Rectangle CalculateBoundsFromContentSize(Size requestedContentDip,
        Rectangle workingArea, int dpi, Size nonClientPadding, Size minimumSize, Point? explicitLocation)
        => CalculateBounds(requestedContentDip, workingArea, dpi, nonClientPadding, minimumSize, explicitLocation);

    /// <summary>
    /// Both inputs and the location are in DIPs; the result is in native pixels inside the work
    /// area.
    /// </summary>
    private static Rectangle CalculateBounds(Size requestedDip, Rectangle workingArea,
        int dpi, Size nonClientPadding, Size minimumSize, Point? explicitLocation)
    {
        // An empty work area would make the clamp range invalid, so it is rejected up front.
        if (workingArea.Width <= 0 || workingArea.Height <= 0) throw new ArgumentOutOfRangeException(nameof(workingArea));
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));

        var width = ResolveDimension(requestedDip.Width, nonClientPadding.Width, minimumSize.Width, workingArea.Width, dpi);
        var height = ResolveDimension(requestedDip.Height, nonClientPadding.Height, minimumSize.Height, workingArea.Height, dpi);
        // Without a location the window is centred; long arithmetic keeps large values from
        // overflowing.
        var left = explicitLocation.HasValue
            ? Scale(explicitLocation.Value.X, dpi)
            : workingArea.Left + (workingArea.Width - width) / 2L;
        var top = explicitLocation.HasValue ? Scale(explicitLocation.Value.Y, dpi)
            : workingArea.Top + (workingArea.Height - height) / 2L;

        // Left and top are pulled back so the whole frame stays on the work area; width never
        // exceeds it, so the range is valid.
        left = Math.Clamp(left, workingArea.Left, workingArea.Right - width);
        top = Math.Clamp(top, workingArea.Top, workingArea.Bottom - height);
        return new Rectangle((int)left, (int)top, width, height);
    }

    private static int ResolveDimension(int contentDip, int padding, int minimum, int available, int dpi)
    {
        // The minimum is at least 1 and never larger than the work area, so it is also the lower
        // clamp bound. Example: minimum 0, available 800 gives 1.
        var ceiling = Math.Min(Math.Max(1, minimum), available);
        if (contentDip <= 0) return ceiling;
        // Combine content and non-client padding in the same native pixel pass,
        // then apply the shared min/max clamp to the requested outer size.
        var outer = Scale(contentDip, dpi) + Math.Max(0, padding);
        // Example: 400 DIP at 144 DPI is 600 px; with 16 px padding and 1000 px available the
        // result is 616.
        return (int)Math.Clamp(outer, ceiling, available);
    }

    /// <summary>
    /// Integer division truncates, e.g. 101 DIP at 120 DPI gives 126 px.
    /// </summary>
    private static long Scale(long value, int dpi) => value * dpi / DefaultDpi;
}
