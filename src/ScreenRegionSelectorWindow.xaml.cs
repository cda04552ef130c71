using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FoeHelper2
{
    public partial class ScreenRegionSelectorWindow : Window
    {
        /// <summary>
        /// Spans every monitor, as in ScreenClickPickerWindow; grid positions are pixels of
        /// screenBitmap.
        /// </summary>
        private readonly System.Drawing.Rectangle virtualBounds;
        private System.Drawing.Bitmap screenBitmap;
        private System.Windows.Point? dragStart;

        /// <summary>
        /// The dragged area cropped from the screen capture; the caller owns it. Stays null on
        /// Escape, on any other close, and on a drag with no width or height.
        /// </summary>
        public System.Drawing.Bitmap SelectedBitmap { get; private set; }

        public ScreenRegionSelectorWindow()
        {
            InitializeComponent();
            this.virtualBounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            this.Left = this.virtualBounds.Left;
            this.Top = this.virtualBounds.Top;
            this.Width = this.virtualBounds.Width;
            this.Height = this.virtualBounds.Height;
            this.Loaded += this.ScreenRegionSelectorWindow_Loaded;
            this.KeyDown += this.ScreenRegionSelectorWindow_KeyDown;
        }

        private void ScreenRegionSelectorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.screenBitmap = PixelTools.CaptureScreen(this.virtualBounds);
            this.BackgroundImage.Source = ScreenClickPickerWindow.ConvertBitmap(this.screenBitmap);
            this.Focus();
        }

        private void ScreenRegionSelectorWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            this.Close();
        }

        private void RootGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.screenBitmap == null)
                return;
            this.dragStart = e.GetPosition(this.RootGrid);
            this.RootGrid.CaptureMouse();
            this.ShowSelection(this.dragStart.Value);
            this.SelectionRectangle.Visibility = Visibility.Visible;
        }

        private void RootGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.dragStart.HasValue)
                this.ShowSelection(e.GetPosition(this.RootGrid));
        }

        private void RootGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!this.dragStart.HasValue)
                return;
            System.Windows.Point start = this.dragStart.Value;
            System.Windows.Point end = e.GetPosition(this.RootGrid);
            this.dragStart = null;
            this.RootGrid.ReleaseMouseCapture();

            // Corners are rounded to capture pixels and the area is kept inside the capture.
            int left = (int)System.Math.Round(System.Math.Min(start.X, end.X));
            int top = (int)System.Math.Round(System.Math.Min(start.Y, end.Y));
            int right = (int)System.Math.Round(System.Math.Max(start.X, end.X));
            int bottom = (int)System.Math.Round(System.Math.Max(start.Y, end.Y));
            System.Drawing.Rectangle area = System.Drawing.Rectangle.Intersect(
                System.Drawing.Rectangle.FromLTRB(left, top, right, bottom),
                new System.Drawing.Rectangle(0, 0, this.screenBitmap.Width, this.screenBitmap.Height));
            if (area.Width > 0 && area.Height > 0)
                this.SelectedBitmap = this.screenBitmap.Clone(area, this.screenBitmap.PixelFormat);
            this.Close();
        }

        private void ShowSelection(System.Windows.Point current)
        {
            System.Windows.Point start = this.dragStart.Value;
            Canvas.SetLeft(this.SelectionRectangle, System.Math.Min(start.X, current.X));
            Canvas.SetTop(this.SelectionRectangle, System.Math.Min(start.Y, current.Y));
            this.SelectionRectangle.Width = System.Math.Abs(current.X - start.X);
            this.SelectionRectangle.Height = System.Math.Abs(current.Y - start.Y);
        }

        protected override void OnClosed(EventArgs e)
        {
            this.screenBitmap?.Dispose();
            base.OnClosed(e);
        }
    }

}
