/*
 * Clips the image button to an ellipse region, rebuilt on every resize and replacing the previous
 * region, which is then disposed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AV.Buttons
{
    public class CircularImageButton : ImageButton
    {
        protected override void OnResize(System.EventArgs e)
        {
            var gp = new GraphicsPath();
            // For a 100x40 client area the ellipse spans x -10..105 and y -5..40, so its edges
            // fall partly outside the control.
            gp.AddEllipse(new Rectangle(-10, -5, ClientSize.Width+15, ClientSize.Height+5));
            Region oldRegion = this.Region;
            this.Region = new Region(gp);
            gp.Dispose();
            if (oldRegion != null) oldRegion.Dispose();
            base.OnResize(e);
        }
    }
}
