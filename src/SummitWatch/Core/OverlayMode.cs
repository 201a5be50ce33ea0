/*
 * Enums for which screen corner the overlay uses and how much it shows: off, mini or full.
 */
namespace SummitWatch
{
    public enum OverlayCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}

namespace SummitWatch.Core
{
    public enum OverlayMode
    {
        Off,
        Mini,
        Full
    }
}
