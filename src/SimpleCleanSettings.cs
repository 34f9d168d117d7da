/*
 * Holds the plugin's per-store settings: the license purchase code and the theme's colours, logo
 * size and position, fonts and layout, each with a default value.
 */
using Nop.Core.Configuration;

namespace Nop.Plugin.Misc.SimpleCleanSettings;

public class SimpleCleanSettings : ISettings
{
    /// <summary>
    /// Read by the license service per store scope, with a fallback to the all-stores scope when
    /// blank.
    /// </summary>
    public string PurchaseCode { get; set; }
    public bool TrialIssued { get; set; }

    public string BackgroundColor { get; set; } = "#f5efe6";
    public string CardSurfaceColor { get; set; } = "#ece4d6";
    public string PaperColor { get; set; } = "#fbf7f0";
    public string AccentColor { get; set; } = "#cc5838";
    public string AccentColor2 { get; set; } = "#84bce6";
    public string InkColor { get; set; } = "#0b0b0c";

    /// <summary>
    /// 0 serves as the default value for the logo picture and width.
    /// </summary>
    public int LogoPictureId { get; set; } = 0;

    public int LogoWidth { get; set; } = 0;

    public int LogoMaxHeight { get; set; } = 60;

    public string LogoPosition { get; set; } = "left";

    public string BodyFont { get; set; } = "Roboto";
    public string DisplayFont { get; set; } = "Arima Madurai";
    public string LayoutMode { get; set; } = "boxed";
}
