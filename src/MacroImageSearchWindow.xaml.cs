/*
 * Dialog for building an image-search macro step: the user picks or captures a template image,
 * sets a click offset relative to the template's top-left corner, and on confirm the settings
 * become a MacroEvent exposed as CreatedEvent for the owner to read after the window closes.
 * Templates come from MacroImageTemplateStore by name. Selecting one loads a private copy into
 * currentTemplateBitmap, which both offset pickers need and which is disposed on reselection,
 * deletion and close. The offset is picked either by clicking the scaled preview or by clicking
 * the real screen, where the template is located in a screenshot.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace FoeHelper2
{
    public partial class MacroImageSearchWindow : System.Windows.Window
    {
        /// <summary>
        /// Name of the chosen template; RefreshTemplates and AddToMacro_Click read it before the
        /// list selection, so a choice survives reloading the list.
        /// </summary>
        private string selectedTemplateName;
        /// <summary>
        /// Owned copy of the selected template, independent of its file; null when no valid
        /// template is selected.
        /// </summary>
        private System.Drawing.Bitmap currentTemplateBitmap;
        /// <summary>
        /// Set by PickOffset_Click so that the next left click on the preview is taken as the
        /// offset.
        /// </summary>
        private bool isPickingOffset = false;

        /// <summary>
        /// Stays null if the window closes without AddToMacro_Click.
        /// </summary>
        public MacroEvent CreatedEvent { get; private set; }

        public MacroImageSearchWindow()
        {
            InitializeComponent();
            RefreshTemplates();
        }

        private void RefreshTemplates()
        {
            // Remembers the current choice before ItemsSource is replaced, so it can be reselected
            // if the name still exists; otherwise the first template is chosen.
            string current = selectedTemplateName ?? TemplateListBox.SelectedItem as string;
            var templates = MacroImageTemplateStore.GetTemplateNames();
            TemplateListBox.ItemsSource = templates;

            if (!string.IsNullOrWhiteSpace(current) && templates.Contains(current))
            {
                TemplateListBox.SelectedItem = current;
                selectedTemplateName = current;
            }
            else if (templates.Count > 0)
            {
                // A changed selection raises TemplateListBox_SelectionChanged, which loads the
                // preview and currentTemplateBitmap.
                TemplateListBox.SelectedIndex = 0;
                selectedTemplateName = TemplateListBox.SelectedItem as string;
            }
        }

        private void CaptureTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ScreenRegionSelectorWindow selector = new ScreenRegionSelectorWindow
                {
                    Owner = this
                };

                // The selector is modal, so SelectedBitmap is read only after it closes; the
                // bitmap is disposed here once it has been saved.
                selector.ShowDialog();

                if (selector.SelectedBitmap != null)
                {
                    using (selector.SelectedBitmap)
                    {
                        string savedName = MacroImageTemplateStore.SaveTemplate(selector.SelectedBitmap);
                        // Set before RefreshTemplates so that it reselects the new name rather
                        // than the earlier one.
                        selectedTemplateName = savedName;
                        RefreshTemplates();
                        TemplateListBox.SelectedItem = savedName;
                        selectedTemplateName = savedName;
                        FoeTools.outInfo("Macro template saved: " + savedName, false, false);
                    }
                }
            }
            finally
            {
                // Returns focus to this dialog after the modal child closes, including when saving
                // throws.
                this.Activate();
            }
        }

        private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            string name = TemplateListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name))
                return;

            if (MacroImageTemplateStore.DeleteTemplate(name))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Template deleted.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                RefreshTemplates();
            }
        }

        private void TemplateListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string name = TemplateListBox.SelectedItem as string;
            selectedTemplateName = name;

            if (string.IsNullOrWhiteSpace(name))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Select a template or capture a new one.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                return;
            }

            string path = MacroImageTemplateStore.GetTemplatePath(name);
            if (!System.IO.File.Exists(path))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Template file is missing.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                return;
            }

            // Image.FromFile keeps the file locked while the image lives, so the pixels are copied
            // into a new Bitmap and the loaded image is disposed, leaving the file free to delete.
            using (var loaded = (System.Drawing.Bitmap)System.Drawing.Image.FromFile(path))
            {
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = new System.Drawing.Bitmap(loaded);
                PreviewImage.Source = ConvertBitmap(loaded);
                TemplateInfoText.Text = string.Format("{0} ({1}x{2})", name, loaded.Width, loaded.Height);
            }
        }

        private void PickOffset_Click(object sender, RoutedEventArgs e)
        {
            if (currentTemplateBitmap == null)
            {
                FoeTools.outInfo("Select a template first.", false, false);
                return;
            }

            // Arms preview picking; PreviewImage_MouseLeftButtonDown reads the next click and
            // disarms it.
            isPickingOffset = true;
            PickOffsetHintText.Visibility = System.Windows.Visibility.Visible;
            TemplateInfoText.Text = "Click on the preview image to set relative offset.";
            PreviewImage.Cursor = System.Windows.Input.Cursors.Cross;
        }

        private void PickOffsetFromScreen_Click(object sender, RoutedEventArgs e)
        {
            if (currentTemplateBitmap == null)
            {
                FoeTools.outInfo("Select a template first.", false, false);
                return;
            }

            try
            {
                ScreenClickPickerWindow picker = new ScreenClickPickerWindow
                {
                    Owner = this
                };

                picker.ShowDialog();
                System.Drawing.Bitmap capturedBitmap = picker.CapturedScreenBitmap;
                // Nothing happens unless the picker recorded both a click and a screenshot.
                if (!picker.HasClick || capturedBitmap == null)
                    return;

                using (capturedBitmap)
                using (System.Drawing.Bitmap template = new System.Drawing.Bitmap(currentTemplateBitmap))
                {
                    System.Drawing.Point? found = ImageWorks.FindTemplateEmgu(template, capturedBitmap, 0.92f, false);
                    if (!found.HasValue)
                    {
                        FoeTools.outInfo("Template was not found on the clicked screen.", false, false);
                        TemplateInfoText.Text = "Template not found on captured screen.";
                        return;
                    }

                    // The match point is relative to the screenshot, whose origin is taken as the
                    // virtual screen's top-left, which can be negative when monitors sit left of
                    // or above the primary. For example, Left -1920 and match X 2000 give screen X
                    // 80, and a click at X 100 then gives offset 20.
                    System.Drawing.Rectangle virtualScreen = SystemInformation.VirtualScreen;
                    int foundScreenX = virtualScreen.Left + found.Value.X;
                    int foundScreenY = virtualScreen.Top + found.Value.Y;

                    int offsetX = picker.ClickPoint.X - foundScreenX;
                    int offsetY = picker.ClickPoint.Y - foundScreenY;

                    OffsetXTextBox.Text = offsetX.ToString();
                    OffsetYTextBox.Text = offsetY.ToString();
                    TemplateInfoText.Text = string.Format("{0} screen offset set to {1},{2}",
                        selectedTemplateName, offsetX, offsetY);
                }
            }
            finally
            {
                this.Activate();
            }
        }

        private void PreviewImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isPickingOffset || currentTemplateBitmap == null)
                return;

            double displayWidth = PreviewImage.ActualWidth;
            double displayHeight = PreviewImage.ActualHeight;
            if (displayWidth <= 0 || displayHeight <= 0)
                return;

            double imageWidth = currentTemplateBitmap.Width;
            double imageHeight = currentTemplateBitmap.Height;

            // Stretch=Uniform preserves aspect ratio, so compute the rendered rect.
            double scale = Math.Min(displayWidth / imageWidth, displayHeight / imageHeight);
            double renderedWidth = imageWidth * scale;
            double renderedHeight = imageHeight * scale;
            // Uniform stretch centres the image and leaves equal margins. For example, a 100x100
            // template in a 200x100 preview gives scale 1, a rendered size of 100x100 and a
            // horizontal margin of 50, so a click at 75,30 maps to pixel 25,30.
            double offsetX = (displayWidth - renderedWidth) / 2.0;
            double offsetY = (displayHeight - renderedHeight) / 2.0;

            System.Windows.Point p = e.GetPosition(PreviewImage);
            double clickX = p.X - offsetX;
            double clickY = p.Y - offsetY;

            // Clicks in the margins outside the rendered image are ignored, and picking stays
            // armed.
            if (clickX < 0 || clickY < 0 || clickX > renderedWidth || clickY > renderedHeight)
                return;

            int pixelX = (int)Math.Round(clickX / scale);
            int pixelY = (int)Math.Round(clickY / scale);

            // Keeps the rounded pixel within 0 and the template's width and height.
            pixelX = Math.Max(0, Math.Min(currentTemplateBitmap.Width, pixelX));
            pixelY = Math.Max(0, Math.Min(currentTemplateBitmap.Height, pixelY));

            OffsetXTextBox.Text = pixelX.ToString();
            OffsetYTextBox.Text = pixelY.ToString();

            isPickingOffset = false;
            PickOffsetHintText.Visibility = System.Windows.Visibility.Collapsed;
            PreviewImage.Cursor = System.Windows.Input.Cursors.Arrow;
            TemplateInfoText.Text = string.Format("{0} ({1}x{2}) offset set to {3},{4}",
                selectedTemplateName, currentTemplateBitmap.Width, currentTemplateBitmap.Height,
                pixelX, pixelY);
        }

        private void AddToMacro_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to the list selection if no name was recorded.
            string name = selectedTemplateName ?? TemplateListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name))
            {
                FoeTools.outInfo("Select a template first.", false, false);
                return;
            }

            int offx = 0;
            int offy = 0;
            int spread = 0;
            int waitTimeoutMs = 10000;

            // TryParse writes 0 when parsing fails, so an empty or invalid field yields 0 for
            // every value, including the timeout; only a negative timeout is reset to 10000 and a
            // negative spread to 0.
            int.TryParse(OffsetXTextBox.Text, out offx);
            int.TryParse(OffsetYTextBox.Text, out offy);
            int.TryParse(SpreadTextBox.Text, out spread);
            int.TryParse(WaitTimeoutTextBox.Text, out waitTimeoutMs);
            if (waitTimeoutMs < 0)
                waitTimeoutMs = 10000;
            if (spread < 0)
                spread = 0;

            // Index 1 of the combo box selects WaitOnly; any other index, including no selection,
            // selects ClickRelative.
            MacroImageSearchMode mode = ActionModeComboBox.SelectedIndex == 1
                ? MacroImageSearchMode.WaitOnly
                : MacroImageSearchMode.ClickRelative;

            CreatedEvent = new MacroEvent
            {
                Type = MacroEventType.ImageSearchClick,
                TemplateName = name,
                SearchOffsetX = offx,
                SearchOffsetY = offy,
                SearchSpread = spread,
                ImageSearchMode = mode,
                WaitTimeoutMs = waitTimeoutMs,
                Button = MouseButtons.Left
            };

            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the owned template copy.
            currentTemplateBitmap?.Dispose();
            base.OnClosed(e);
        }

        private static System.Windows.Media.Imaging.BitmapSource ConvertBitmap(System.Drawing.Bitmap bmp)
        {
            // GetHbitmap creates a GDI bitmap that the garbage collector does not free, so it is
            // released with DeleteObject after WPF copies it into the BitmapSource.
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
