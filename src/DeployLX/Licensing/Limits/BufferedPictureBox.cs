/*
 * A double-buffered picture box that can paint the slice of its background image lying beneath it
 * on the form, so the image lines up with the same image drawn on the form.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace DeployLX.Licensing.Limits {

    [Serializable()]
    internal class BufferedPictureBox : PictureBox {

        private bool _offsetBackgroundImage = false;

        //===========================================
        public BufferedPictureBox() {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackgroundImageLayout = ImageLayout.None;
        }


        //=============================================
        [Category("Appearence")]
        public bool OffsetBackground {
            get { return _offsetBackgroundImage; }
            set {
                _offsetBackgroundImage = value;
                Invalidate();
            }
        }


        //=============================================
        protected override void OnPaintBackground(PaintEventArgs e) {
            if (BackgroundImage != null && _offsetBackgroundImage) {
                // Offset from form location so that the background of the picturebox matches that of the form
                int sx = Left;
                int sy = Top;
                Control c = Parent;
                // Sums the offsets of each container up to, but not including, the Form; for
                // example, a box at (10,20) inside a panel at (100,50) on the form reads from
                // (110,70).
                while (c != null && !(c is Form))
                {
                    sx += c.Left;
                    sy += c.Top;
                    c = c.Parent;
                }
                // The image is drawn at the control's origin from that source rectangle, so only
                // the control-sized slice appears.
                e.Graphics.DrawImage(BackgroundImage, 0, 0, new Rectangle(sx, sy, Width, Height), GraphicsUnit.Pixel);
            }
            else base.OnPaintBackground(e);
        }
    }
}
