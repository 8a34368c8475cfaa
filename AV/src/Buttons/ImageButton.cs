/*
 * Button built on a PictureBox that swaps its displayed Image between normal, tracking, pressed
 * and disabled images as mouse, click and Enabled events arrive, and paints optional text over it.
 * The mouse handlers keep three flags (_hover, _isClicked, _isPressed) that OnPaint reads to
 * choose the text color. Appearance setters call Invalidate so changes repaint. With TextFit on,
 * setting Text or TextFit widens the control to the measured text plus horizontal margins.
 */
using System.Drawing;
using System.Windows.Forms;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AV.Buttons
{
    [Description("Button which uses image as background for each of 4 states: normal, pressed, tracking and disabled.")]
    public class ImageButton : PictureBox
    {
        /// <summary>
        /// Latched pressed state; it outlives the click only when HoldPress is set, and is also
        /// written directly by OnClick, bypassing the IsPressed setter.
        /// </summary>
        private bool _isPressed;
        private Font _font = new Font("Trebuchet MS", 10f, FontStyle.Regular);
        private Color _foreColor = Skin.Button.TextColor;
        private Color _altColor = Skin.Button.PressedTextColor;
        private Color _disabledColor = Skin.Button.DisabledTextColor;
        private Color _hoverColor = Skin.Button.HoverTextColor;
        private bool _fitText;
        private ContentAlignment _textAlignment = ContentAlignment.MiddleCenter;
        /// <summary>
        /// True while the pointer is over the control; mouse down and click clear it, so OnPaint
        /// stops using the hover color then.
        /// </summary>
        private bool _hover;
        /// <summary>
        /// True from mouse down until mouse up or the end of OnClick; while set, OnPaint uses the
        /// alternate text color.
        /// </summary>
        private bool _isClicked;
        private string _text;



        public ImageButton()
        {
            // Stretching makes each state image fill the control whatever its size.
            SizeMode = PictureBoxSizeMode.StretchImage;
        }

        [Description("Image to show when mouse is over the control.")]
        [Category("Appearance")]
        public Image ImageTracking { get; set; }

        [Category("Appearance")]
        [Description("Image to show when button is pressed.")]
        public Image ImagePressed { get; set; }

        [Description("Image to represent button in disabled state.")]
        [Category("Appearance")]
        public Image ImageDisabled { get; set; }

        [Category("Appearance")]
        [Description("Image to show when button is in it's normal state.")]
        public Image ImageNormal { get; set; }

        [Browsable(true), Category("Appearance")]
        [Description("Text to draw over the control")]
        public override string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                if (_fitText)
                {
                    // Measures the new text, so the width follows each text change while fitting
                    // is on.
                    ResizeToText();
                }

                Invalidate();
            }
        }

        [Description("Resize control to fit text content"), Category("Appearance"), DefaultValue(false), Browsable(true)]
        public bool TextFit
        {
            get { return _fitText; }
            set
            {
                _fitText = value;
                if (_fitText)
                {
                    // Turning fitting on resizes at once to the current text; turning it off keeps
                    // the current width.
                    ResizeToText();
                }
                Invalidate();
            }
        }
        
        [Category("Appearance"), Description("Font used to draw text"), Browsable(true)]
        public Font TextFont
        {
            get { return _font; }
            set
            {
                _font = value;
                Invalidate();
            }
        }


        [Browsable(true), Description("Color of the text drawn in foreground."), Category("Appearance")]
        public Color TextColor
        {
            get { return _foreColor; }
            set
            {
                _foreColor = value;
                Invalidate();
            }
        }


        [Description("Color of the text while mouse is over control."), Category("Appearance"), Browsable(true)]
        public Color TextAlternateColor 
        { 
            get { return _altColor; } 
            set 
            { 
                _altColor = value;        
                Invalidate();
            } 
        } 


        [Description("Color of the text drawn in foreground."), Browsable(true), Category("Appearance")]
        public Color TextDisabledColor
        {
            get { return _disabledColor; } 
            set
            {
                _disabledColor = value;
                Invalidate();
            }
        }


        [Category("Appearance")]
        public ContentAlignment TextAlignment
        {
            get { return _textAlignment; }
            set
            {
                _textAlignment = value;
                Invalidate();
            }
        }

        [Category("Behavior")]
        [Description("Defines if button behaves like header button.")]
        public bool HeaderButton { get; set; }


        [DefaultValue(false), Category("Behavior"), Description("Button stays pressed after release of the mouse button")]
        public bool HoldPress { get; set; }

        public bool IsPressed
        {
            get { return _isPressed; }
            set
            {
                // Skips the image swap and repaint when the state does not change.
                if (_isPressed == value)
                {
                    return;
                }

                _isPressed = value;
                Image = _isPressed ? ImagePressed : ImageNormal;
                Invalidate();
            }
        }



        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (Enabled)
            {
                Image = ImageTracking;
            }
            _hover = true; 
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (Enabled)
            {
                // Restores the pressed image for a latched button, otherwise the normal one.
                Image = _isPressed ? ImagePressed : ImageNormal;
            }
            _hover = false;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Shows the pressed image and clears hover so the text takes the clicked color until
            // release.
            Image = ImagePressed;
            _isClicked = true;
            _hover = false;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _isClicked = false;
        }

        protected override void OnClick(EventArgs e)
        {
            // Goes through the setter so the pressed image shows; if already latched the setter
            // returns early, so a second click on a HoldPress button keeps it pressed rather than
            // toggling it.
            IsPressed = true;
            if (Enabled && !HoldPress)
            {
                Image = ImageNormal;
                // Written to the field directly, so the setter does not swap the image or
                // invalidate a second time.
                _isPressed = false;
            }

            base.OnClick(e);
            _isClicked = false;
            _hover = false;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A button with no current image stays without one when Enabled changes.
            if (Image == null)
            {
                return;
            }

            if (Enabled)
            {
                Image = ImageNormal;

            }
            else
            {
                // Falls back to the normal image when no disabled image is set.
                Image = ImageDisabled ?? ImageNormal;
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            if (string.IsNullOrEmpty(_text))
            {
                return;
            }
            
            // Text area is the client rectangle inset by Margin; a 120x40 control with margins of
            // 3 gives (3, 3, 114, 34).
            var textArea = new Rectangle(Margin.Left, Margin.Top, this.ClientRectangle.Width - Margin.Left - Margin.Right, this.ClientRectangle.Height - Margin.Top - Margin.Bottom);

            // For non-header buttons this overwrites the stored alternate color with the normal
            // one, so pressed and clicked text looks the same as normal text.
            if (!HeaderButton) _altColor = _foreColor;
            // Reads as (_isPressed && !_hover) || _isClicked: a latched button under the pointer
            // that is not being clicked still uses the normal color.
            Color textColor = _isPressed && !_hover || _isClicked ? _altColor : _foreColor;
            // The hover color applies only to header buttons and wins over the pressed and clicked
            // choice.
            if (_hover && HeaderButton) textColor = _hoverColor;
            // A disabled button uses the disabled color whatever its state.
            using (var textBrush = new SolidBrush(Enabled ? textColor : _disabledColor))
            using (var sf = new StringFormat())
            {
                // Skin splits the single ContentAlignment into separate horizontal and vertical
                // string alignments.
                sf.Alignment = Skin.ConvertContentAlignmentToHorizontalStringAlignment(_textAlignment);
                sf.LineAlignment = Skin.ConvertContentAlignmentToVerticalStringAlignment(_textAlignment);
                pe.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                pe.Graphics.DrawString(_text, _font, textBrush, textArea, sf);
            }
        }

        private void ResizeToText()
        {
            Size textSize = TextRenderer.MeasureText(_text, _font);
            // Only the width changes; text measuring 80 px with margins of 3 gives a width of 86,
            // and the height is left as it is.
            Width = textSize.Width + Margin.Left + Margin.Right;
        }

        /// <summary>
        /// Checks without resizing whether the current text would fit in the given font.
        /// </summary>
        public bool IsTextFit(Font font)
        {
            Size textSize = TextRenderer.MeasureText(_text, font);
            // Strict comparison, so text exactly as wide as the inner width counts as not fitting.
            return textSize.Width < Width - Margin.Left - Margin.Right;
        }
    }
}
