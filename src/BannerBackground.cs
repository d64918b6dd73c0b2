using System;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace ZALVILIX
{
    /// <summary>
    /// BackgroundColor as the four banner controls apply it to the ad they show.
    /// </summary>
    internal static class BannerBackground
    {
        /// <summary>
        /// #AARRGGBB or #RRGGBB paints the panel, always opaque since the alpha is forced to 255;
        /// "Theme" leaves the control's own background.
        /// </summary>
        internal static void Apply(string backgroundColor, Panel panel)
        {
            if (backgroundColor == "Theme")
                return;
            uint rgb = Convert.ToUInt32(backgroundColor.TrimStart('#'), 16);
            panel.Background = new SolidColorBrush(Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        }
    }
}
