using System.Drawing;

namespace FoeHelper2
{
    public static class PixelTools
    {
        /// <summary>
        /// Copies the screen area bounds (virtual-screen coordinates) into a new bitmap that the
        /// caller owns.
        /// </summary>
        public static Bitmap CaptureScreen(Rectangle bounds)
        {
            Bitmap bmp = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
            }
            return bmp;
        }
    }
}
