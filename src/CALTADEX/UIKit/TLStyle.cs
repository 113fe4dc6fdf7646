/*
 * Holds the shared palette as static Color fields parsed from hex or named strings, plus one font
 * family for numbers.
 */
using System.Windows.Media;

namespace CALTADEX.UIKit {
    public static class TLStyle {
        /// <summary>
        /// ColorConverter accepts #RGB, #RRGGBB and #AARRGGBB hex as well as named colours, so
        /// "#fff" gives opaque white and "#99999999" gives grey at alpha 0x99. Most fields below
        /// call this from a static initialiser, so a string it cannot parse would make the first
        /// use of TLStyle fail with TypeInitializationException.
        /// </summary>
        public static Color colorWithString( string html ) {
            return (Color)ColorConverter.ConvertFromString( html );
        }

        /// <summary>
        /// These are static fields without readonly, so an assignment anywhere changes the colour
        /// for every later reader.
        /// </summary>
        public static Color tlDebugColor = Colors.OrangeRed;

        public static Color tl2DBrandingColor =
            colorWithString( "#FFF36118" );

        #region interface
        public static Color tlWindowColor =
            colorWithString( "#fff" );

        public static Color tlTextColor =
            colorWithString( "#160004" );

        public static Color tlDimTextColor =
            colorWithString( "#C4BDBE" );

        public static Color tlControlDarkColor =
            colorWithString( "#6F7D8B" );
        #endregion

        public static Color tlSelectedTextColor =
            colorWithString( "Black" );

        #region toolbar
        public static Color tlToolbarColor =
            colorWithString( "#ccc" );

        public static Color tlLogoTextColor =
            colorWithString( "#476270" );

        public static Color tlToolbarIconPenColor =
            colorWithString( "#000" );

        public static Color tlLogoBlobColor =
            colorWithString( "#B5171A" );
        #endregion

        #region seperators
        public static Color tlSeperatorColor =
            colorWithString( "#999" );

        public static Color tlDimSeperatorColor =
            colorWithString( "#99999999" );		
        #endregion

        public static Color tlTransparentBlackoutColor =
            colorWithString( "#44000000" );

        #region row selection
        public static Color tlSelectionColor =
            colorWithString( "#FFF36118" );

        /// <summary>
        /// Same RGB as tlSelectionColor but with alpha 0x22, so it is a faint tint of that colour.
        /// </summary>
        public static Color tlSelectionTransColor =
            colorWithString( "#22F36118" );

        public static Color tlSelectionLightColor =
            colorWithString( "#FDDAB5" );
        #endregion

        #region interaction
        public static Color tlHoverColor =
            colorWithString( "#11000000" );

        public static Color tlPressedColor =
            colorWithString( "#22000000" );
        #endregion

        #region sidebar
        public static Color tlSidebarPanelBlueColor =
            colorWithString( "#E4E8ED" );
        #endregion

        #region progress
        public static Color tlProgressColor =
            colorWithString( "#FFF36118" );

        /// <summary>
        /// Same RGB as tlProgressColor but with alpha 0x00, so it is fully transparent.
        /// </summary>
        public static Color tlProgressTransparentColor =
            colorWithString( "#00F36118" );
        #endregion

        #region help
        public static Color tlHelpBoxColor =
            colorWithString( "#FFE8DCB2" );

        public static Color tlHelpBoxBorderColor =
            colorWithString( "#FF7C7663" );
        #endregion

        /// <summary>
        /// WPF treats the comma list as a fallback chain and uses the first of the three fonts that
        /// is installed.
        /// </summary>
        public static FontFamily tlNumberFontFamily =
            new FontFamily( "Verdana, Consolas, Courier New" );
    }
}
