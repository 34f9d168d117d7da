/*
 * Holds the values a settings form binds to: license status, six theme colors, a logo upload with
 * its sizing, two font names, a layout mode and a footer toggle. Most editable values have a
 * paired _OverrideForStore flag read against ActiveStoreScopeConfiguration, and the property
 * initializers are the defaults a new model starts with.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Nop.Web.Framework.Models;

namespace Nop.Plugin.Misc.SimpleCleanSettings.Models
{
    /// <summary>
    /// As a record, two models with equal property values compare as equal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        // ---- Store scope ----
        public int ActiveStoreScopeConfiguration { get; set; }

        // ---- License ----
        [Display(Name = "Purchase Code")]
        public string PurchaseCode { get; set; }
        /// <summary>
        /// Under nopCommerce's multi-store convention, true marks PurchaseCode as set for the
        /// scoped store rather than inherited.
        /// </summary>
        public bool PurchaseCode_OverrideForStore { get; set; }

        /// <summary>
        /// The four license status fields below have no _OverrideForStore partner, unlike the
        /// settings around them.
        /// </summary>
        public bool LicenseIsValid { get; set; }
        public string LicenseError { get; set; }
        /// <summary>
        /// Nullable, so an absent expiry is null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? LicenseExpiresUtc { get; set; }
        public string CurrentStoreUrl { get; set; }

        // ---- Colors ----
        [Display(Name = "Page / card background")]
        public string BackgroundColor { get; set; } = "#f5efe6";

        /// <summary>
        /// Color defaults are six-digit hex strings, and this model does not check their format.
        /// </summary>
        public bool BackgroundColor_OverrideForStore { get; set; }

        [Display(Name = "Card surface / border")]
        public string CardSurfaceColor { get; set; } = "#ece4d6";

        public bool CardSurfaceColor_OverrideForStore { get; set; }

        [Display(Name = "Input & table background")]
        public string PaperColor { get; set; } = "#fbf7f0";

        public bool PaperColor_OverrideForStore { get; set; }

        [Display(Name = "Accent colour (buttons, links, underlines)")]
        public string AccentColor { get; set; } = "#cc5838";

        public bool AccentColor_OverrideForStore { get; set; }

        [Display(Name = "Secondary accent (hover highlight)")]
        public string AccentColor2 { get; set; } = "#84bce6";

        public bool AccentColor2_OverrideForStore { get; set; }

        [Display(Name = "Ink / canvas (near-black)")]
        public string InkColor { get; set; } = "#0b0b0c";

        public bool InkColor_OverrideForStore { get; set; }

        // ---- Logo ----
        [Display(Name = "Logo image")]
        public IFormFile LogoFile { get; set; } // new upload

        /// <summary>
        /// The saved logo's picture id, separate from LogoFile, which carries only a new upload; it
        /// is 0 when unset.
        /// </summary>
        public int LogoPictureId { get; set; }
        public bool LogoPictureId_OverrideForStore { get; set; }
        public string LogoPreviewUrl { get; set; }

        [Display(Name = "Width (px, 0 = auto)")]
        public int LogoWidth { get; set; } // 0 = auto
        public bool LogoWidth_OverrideForStore { get; set; }

        [Display(Name = "Max height (px)")]
        public int LogoMaxHeight { get; set; } = 60;
        public bool LogoMaxHeight_OverrideForStore { get; set; }

        /// <summary>
        /// Defaults to "left"; neither this nor LayoutMode is limited to set values here.
        /// </summary>
        [Display(Name = "Position")]
        public string LogoPosition { get; set; } = "left";
        public bool LogoPosition_OverrideForStore { get; set; }

        // ---- Fonts ----
        [Display(Name = "Body font")]
        public string BodyFont { get; set; } = "Roboto";
        public bool BodyFont_OverrideForStore { get; set; }

        [Display(Name = "Display / heading font")]
        public string DisplayFont { get; set; } = "Arima Madurai";
        public bool DisplayFont_OverrideForStore { get; set; }

        // ---- Layout mode ----
        [Display(Name = "Layout mode")]
        public string LayoutMode { get; set; } = "boxed";
        public bool LayoutMode_OverrideForStore { get; set; }

        // ---- Footer ----
        [Display(Name = "Hide \"Powered by nopCommerce\"")]
        public bool HidePoweredByNopCommerce { get; set; }
        /// <summary>
        /// Left false by default, so the footer credit stays shown until the option is set.
        /// </summary>
        public bool HidePoweredByNopCommerce_OverrideForStore { get; set; }
    }
}
