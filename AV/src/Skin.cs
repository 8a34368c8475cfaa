/*
 * Holds the color scheme as public, writable static fields, and converts a ContentAlignment into
 * the separate vertical and horizontal StringAlignment values that a StringFormat takes. Any code
 * can reassign a color at run time, and later readers see the new value. The two converters split
 * the nine grid positions, one by row and one by column.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AV
{
    public static class Skin
    {
        /// <summary>
        /// Picks the row of the alignment: Top gives Near, Middle gives Center and Bottom gives
        /// Far, so MiddleRight yields Center.
        /// </summary>
        public static StringAlignment ConvertContentAlignmentToVerticalStringAlignment(ContentAlignment alignment)
        {
            // Near is returned for any value outside the nine named cases, such as a combined flag
            // value, because no case matches and there is no default branch.
            StringAlignment vertical = StringAlignment.Near;

            switch (alignment)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.TopCenter:
                case ContentAlignment.TopRight:
                    vertical = StringAlignment.Near;
                    break;
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.MiddleRight:
                    vertical = StringAlignment.Center;
                    break;
                case ContentAlignment.BottomLeft:
                case ContentAlignment.BottomCenter:
                case ContentAlignment.BottomRight:
                    vertical = StringAlignment.Far;
                    break;
            }

            return vertical;
        }

        /// <summary>
        /// Picks the column instead: Left gives Near, Center gives Center and Right gives Far, so
        /// BottomCenter yields Center here but Far from the vertical converter.
        /// </summary>
        public static StringAlignment ConvertContentAlignmentToHorizontalStringAlignment(ContentAlignment alignment)
        {
            // Unmatched values fall back to Near, as in the vertical converter.
            StringAlignment horizontal = StringAlignment.Near;
            switch (alignment)
            {
                case ContentAlignment.TopLeft:
                case ContentAlignment.MiddleLeft:
                case ContentAlignment.BottomLeft:
                    horizontal = StringAlignment.Near;
                    break;
                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    horizontal = StringAlignment.Center;
                    break;
                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    horizontal = StringAlignment.Far;
                    break;
            }
            return horizontal;
        }


        public static Color GlobalTextColor = Color.Black;
        
        /// <summary>
        /// Several fields below use this same green, but each is its own Color value, so
        /// reassigning one leaves the others unchanged.
        /// </summary>
        public static Color LinksTextColor = Color.FromArgb(40, 150, 60);


        public static Color ApEnabled = Color.FromArgb(40, 150, 60);
        /// <summary>
        /// Counterpart of ApEnabled, using red instead of green.
        /// </summary>
        public static Color ApDisabled = Color.FromArgb(255, 84, 84);



        public static Color ScanTypeDrop = Color.FromArgb(40, 150, 60);
        public static Color PopupsTextColor = Color.FromArgb(40, 150, 60);
        public static Color DescriptionTextBoxColor = Color.Black;
        public static Color PopRegisterActivate = Color.Black;
        public static Color TabPassiveTitleColor = Color.Black;
        public static Color TabActiveTitleColor = Color.FromArgb(40, 150, 60);
        public static Color HelpTextColor = Color.Black;
        public static Color RegisterNowColor = Color.FromArgb(40, 150, 60);
        public static Color DotComColor = Color.Black;
        public static Color BorderColor = Color.Black;
        public static Color PhoneColor = Color.Black;
        public static Color SmallPopUpBtnTextColor = Color.White;

        public static class Button
        {
            public static Color TextColor = Color.White;
            public static Color PressedTextColor = Color.White;
            /// <summary>
            /// An alpha of 80 out of 255 makes disabled button text a faint, mostly transparent
            /// white.
            /// </summary>
            public static Color DisabledTextColor = Color.FromArgb(80, Color.White);
            public static Color HoverTextColor = Color.White;

        }

        public static class TabSettingsButton
        {
            public static Color TabSettingsColor = Color.White;
            public static Color TabSettingsColorDisabled = Color.Gainsboro;
        }


        public static class ScrollBar
        {
            /// <summary>
            /// Border and channel share one light gray (240 per channel), while the thumb is darker
            /// at 205.
            /// </summary>
            public static Color BorderColor = Color.FromArgb(240, 240, 240);
            public static Color ChannelColor = Color.FromArgb(240, 240, 240);
            public static Color ThumbColor = Color.FromArgb(205, 205, 205);
        }
    }
}
