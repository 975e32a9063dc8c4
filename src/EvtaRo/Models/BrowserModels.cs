/*
 * Holds immutable records that describe browser windows: features a popup asks for, a
 * width/height/maximize geometry, and a mapping from a host name to a folder for WebView2. Popup
 * features are turned into native window bounds through WindowGeometryCalculator.
 */
using System;
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace EvtaRo.Models;

public sealed record BrowserPopupFeatures(
    bool HasSize, long Width, long Height,
    bool HasPosition, long Left, long Top)
{
    public static BrowserPopupFeatures None { get; } = new(false, 0, 0, false, 0, 0);

    public Rectangle ResolveBounds(Size defaultOuterDip, Rectangle workingArea, int dpi,
        Size nonClientPadding, Size minimumSize)
    {
        // Long values are clamped into int range first, so a Left of 5000000000 becomes
        // int.MaxValue. A requested size is treated as content size and gets non-client padding
        // added; with no size, the default outer size is used.
        var explicitLocation = HasPosition ? new Point(ClampCoordinate(Left), ClampCoordinate(Top)) : (Point?)null;
        return HasSize
            ? WindowGeometryCalculator.CalculateBoundsFromContentSize(
                new Size(ClampCoordinate(Width), ClampCoordinate(Height)),
                workingArea, dpi, nonClientPadding, minimumSize, explicitLocation)
            : WindowGeometryCalculator.CalculateBoundsFromOuterSize(
                defaultOuterDip, workingArea, dpi, minimumSize, explicitLocation);
    }

    private static int ClampCoordinate(long value)
        => (int)Math.Clamp(value, int.MinValue, int.MaxValue);
}

public sealed record BrowserWindowGeometry(int Width, int Height, bool Maximize);

public sealed record BrowserVirtualHostMapping(string HostName, string FolderPath)
{
    /// <summary>
    /// Every mapping reports DenyCors as its access kind.
    /// </summary>
    public CoreWebView2HostResourceAccessKind AccessKind => CoreWebView2HostResourceAccessKind.DenyCors;
}
