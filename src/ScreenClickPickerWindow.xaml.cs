/*
 * Lets the user pick one point anywhere on the desktop by covering the whole virtual screen, which
 * spans all monitors, with a window that shows a captured image of that area. The capture is taken
 * when the window loads. A left click on the grid turns the grid-relative position into screen
 * coordinates, copies the capture into CapturedScreenBitmap, sets HasClick and closes the window.
 * Escape closes it without setting anything. Callers read ClickPoint, HasClick and
 * CapturedScreenBitmap after the window has closed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace FoeHelper2
{
    public partial class ScreenClickPickerWindow : Window
    {
        /// <summary>
        /// Origin and size of the area spanning all monitors; the window covers it, and clicks are
        /// offset by it.
        /// </summary>
        private readonly System.Drawing.Rectangle virtualBounds;
        private System.Drawing.Bitmap screenBitmap;

        public System.Drawing.Bitmap CapturedScreenBitmap { get; private set; }

        public System.Drawing.Point ClickPoint { get; private set; }

        public bool HasClick { get; private set; }

        public ScreenClickPickerWindow()
        {
            InitializeComponent();
            this.virtualBounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            this.Left = this.virtualBounds.Left;
            this.Top = this.virtualBounds.Top;
            this.Width = this.virtualBounds.Width;
            this.Height = this.virtualBounds.Height;
            this.Loaded += this.ScreenClickPickerWindow_Loaded;
            this.KeyDown += this.ScreenClickPickerWindow_KeyDown;
        }

        private void ScreenClickPickerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.screenBitmap = PixelTools.CaptureScreen(this.virtualBounds);
            this.BackgroundImage.Source = ScreenClickPickerWindow.ConvertBitmap(this.screenBitmap);
            this.Focus();
        }

        private void ScreenClickPickerWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            this.Close();
        }

        private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Point position = e.GetPosition(this.RootGrid);
            // The virtual screen origin can be negative, so it is added back; for example, origin
            // (-1920, 0) and grid point (100.4, 50.6) give (-1820, 51).
            this.ClickPoint = new System.Drawing.Point(this.virtualBounds.Left + (int)System.Math.Round(position.X), this.virtualBounds.Top + (int)System.Math.Round(position.Y));
            // Copied because OnClosed disposes screenBitmap, while the caller needs the image
            // afterwards.
            this.CapturedScreenBitmap = this.screenBitmap != null ? new System.Drawing.Bitmap(this.screenBitmap) : null;
            this.HasClick = true;
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            this.screenBitmap?.Dispose();
            base.OnClosed(e);
        }

        internal static BitmapSource ConvertBitmap(Bitmap bmp)
        {
            IntPtr hbitmap = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // GetHbitmap creates a GDI handle that must be freed here even if the conversion
                // throws.
                DeleteObject(hbitmap);
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

    }

}
