/*
 * Dialog that edits one macro step, or builds a new one, and writes the result into that step
 * object on save. The constructor derives the delay shown to the user from the previous step's
 * timestamp. LoadEventData fills the controls while a flag holds back the step-type handler.
 * Save_Click checks only the fields of the chosen step type, then shifts every later step by the
 * change in timing. For image-search steps it lists templates from MacroImageTemplateStore and
 * keeps a private copy of the selected image for preview and offset picking, while short-lived
 * low-level hooks capture a key or a screen point.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows;

namespace FoeHelper2
{
    public partial class MacroStepEditWindow : Window
    {
        private MacroEvent _event;
        private System.Collections.Generic.List<MacroEvent> _allEvents;
        /// <summary>
        /// Stays -1 for a new step, with no list, or when the step is not in the list, and
        /// Save_Click then shifts no later steps.
        /// </summary>
        private int _eventIndex;
        /// <summary>
        /// Timestamp of the step before this one, or of the last step for a new one, otherwise 0;
        /// the delay box shows the difference from it.
        /// </summary>
        private long _previousTimestamp;
        private LowLevelKeyboardHook? _pickKeyboardHook;
        private LowLevelMouseHook? _pickMouseHook;
        /// <summary>
        /// File name of the chosen template within the template folder, kept in step with the list
        /// box selection.
        /// </summary>
        private string? selectedTemplateName;
        /// <summary>
        /// Independent copy of the selected template image, owned by this window and disposed when
        /// replaced, cleared or when the window closes.
        /// </summary>
        private Bitmap? currentTemplateBitmap;
        /// <summary>
        /// True from the offset-pick button until a click lands inside the rendered preview.
        /// </summary>
        private bool isPickingOffset;

        /// <summary>
        /// Becomes true only in Save_Click after every check for the chosen step type passes.
        /// </summary>
        public bool IsSaved { get; private set; }
        public bool IsNewStep { get; private set; }
        /// <summary>
        /// For an existing step this is the object passed in, edited in place on save.
        /// </summary>
        public MacroEvent CreatedEvent => _event;

        public MacroStepEditWindow(MacroEvent? ev = null, System.Collections.Generic.List<MacroEvent>? allEvents = null)
        {
            InitializeComponent();

            this._allEvents = allEvents;

            if (ev != null)
            {
                this._event = ev;
                IsNewStep = false;

                if (this._allEvents != null)
                {
                    this._eventIndex = this._allEvents.IndexOf(_event);
                    // The first step in the list, and a step missing from the list (IndexOf gives
                    // -1), both get a previous timestamp of 0.
                    this._previousTimestamp = this._eventIndex > 0 ? this._allEvents[this._eventIndex - 1].Timestamp : 0;
                }
                else
                {
                    this._eventIndex = -1;
                    this._previousTimestamp = 0;
                }
            }
            else
            {
                IsNewStep = true;
                this._eventIndex = -1;
                // A new step is placed 100 ms after the last existing step, so its delay box
                // starts at 100.
                this._previousTimestamp = this._allEvents != null && this._allEvents.Count > 0 ? this._allEvents.Last().Timestamp : 0;
                this._event = new MacroEvent
                {
                    Type = MacroEventType.MouseDown,
                    MouseX = 100,
                    MouseY = 100,
                    Button = System.Windows.Forms.MouseButtons.Left,
                    StepName = "New Step",
                    Timestamp = this._previousTimestamp + 100
                };
            }

            IsSaved = false;
            LoadEventData();
        }

        /// <summary>
        /// Only StepTypeComboBox_SelectionChanged checks this, so panel layout runs once at the end
        /// of loading instead of on each programmatic change.
        /// </summary>
        private bool _isInitializingData = false;

        private void LoadEventData()
        {
            _isInitializingData = true;
            try
            {
                StepNameTextBox.Text = _event.StepName;

                switch (_event.Type)
                {
                    case MacroEventType.MouseDown: StepTypeComboBox.SelectedIndex = 0; break;
                    case MacroEventType.MouseUp: StepTypeComboBox.SelectedIndex = 1; break;
                    case MacroEventType.MouseMove: StepTypeComboBox.SelectedIndex = 2; break;
                    case MacroEventType.MouseWheel: StepTypeComboBox.SelectedIndex = 3; break;
                    case MacroEventType.KeyDown: StepTypeComboBox.SelectedIndex = 4; break;
                    case MacroEventType.KeyUp: StepTypeComboBox.SelectedIndex = 5; break;
                    case MacroEventType.ImageSearchClick: StepTypeComboBox.SelectedIndex = 6; break;
                    default: StepTypeComboBox.SelectedIndex = 0; break;
                }

                long delayMs = _event.Timestamp - _previousTimestamp;
                // A step earlier than its predecessor would show a negative delay, so 100 is shown
                // instead: previous 500 and own 450 gives 100, not -50.
                if (delayMs < 0) delayMs = 100;
                DelayTextBox.Text = delayMs.ToString();

                KeyCodeTextBox.Text = _event.KeyCode.ToString();
                // Attached after the initial text is set, so the label is filled by the explicit
                // call below; LoadEventData runs once from the constructor, so the handler is
                // attached once.
                KeyCodeTextBox.TextChanged += KeyCodeTextBox_TextChanged;
                UpdateResolvedKeyLabel(_event.KeyCode);

                MouseXTextBox.Text = _event.MouseX.ToString();
                MouseYTextBox.Text = _event.MouseY.ToString();
                // Any button other than Right shows as Left.
                MouseButtonComboBox.SelectedIndex = _event.Button == System.Windows.Forms.MouseButtons.Right ? 1 : 0;

                WheelDeltaTextBox.Text = _event.WheelDelta.ToString();
                // Exactly 120 or -120 selects the Up or Down preset; any other delta selects the
                // custom entry, which leaves the delta box editable.
                if (_event.WheelDelta == 120) WheelDirectionComboBox.SelectedIndex = 0;
                else if (_event.WheelDelta == -120) WheelDirectionComboBox.SelectedIndex = 1;
                else WheelDirectionComboBox.SelectedIndex = 2;

                // Set before RefreshTemplates so the step's own template is kept when its file is
                // still listed; otherwise the first file is chosen.
                selectedTemplateName = _event.TemplateName;
                RefreshTemplates();
                if (!string.IsNullOrWhiteSpace(selectedTemplateName))
                {
                    TemplateListBox.SelectedItem = selectedTemplateName;
                }

                // Any mode other than WaitOnly shows as index 0, which Save_Click writes back as
                // ClickRelative.
                ActionModeComboBox.SelectedIndex = _event.ImageSearchMode == MacroImageSearchMode.WaitOnly ? 1 : 0;
                OffsetXTextBox.Text = _event.SearchOffsetX.ToString();
                OffsetYTextBox.Text = _event.SearchOffsetY.ToString();
                SpreadTextBox.Text = _event.SearchSpread.ToString();
                WaitTimeoutTextBox.Text = _event.WaitTimeoutMs.ToString();

                UpdatePanelsVisibility();
            }
            finally
            {
                _isInitializingData = false;
            }
        }

        private void StepTypeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // LoadEventData ends with its own UpdatePanelsVisibility call.
            if (_isInitializingData) return;
            UpdatePanelsVisibility();
        }

        private void UpdatePanelsVisibility()
        {
            // The panels can still be null if a combo box raises SelectionChanged while the XAML
            // is being loaded.
            if (KeyEventsPanel == null || MouseEventsPanel == null || ImageSearchPanel == null) return;

            // The index order matches the switches in LoadEventData and Save_Click: 0 to 3 mouse,
            // 4 and 5 key, 6 image search.
            int selectedIndex = StepTypeComboBox.SelectedIndex;
            // No selection is treated as MouseDown, as Save_Click's default does.
            if (selectedIndex < 0) selectedIndex = 0;

            if (selectedIndex == 4 || selectedIndex == 5) // KeyDown, KeyUp
            {
                KeyEventsPanel.Visibility = Visibility.Visible;
                MouseEventsPanel.Visibility = Visibility.Collapsed;
                ImageSearchPanel.Visibility = Visibility.Collapsed;
            }
            else if (selectedIndex >= 0 && selectedIndex <= 3) // MouseDown, MouseUp, MouseMove, MouseWheel
            {
                KeyEventsPanel.Visibility = Visibility.Collapsed;
                MouseEventsPanel.Visibility = Visibility.Visible;
                ImageSearchPanel.Visibility = Visibility.Collapsed;

                if (selectedIndex == 0 || selectedIndex == 1) // Mouse click
                {
                    MouseButtonGrid.Visibility = Visibility.Visible;
                    MouseWheelGrid.Visibility = Visibility.Collapsed;
                }
                else if (selectedIndex == 2) // Mouse move
                {
                    MouseButtonGrid.Visibility = Visibility.Collapsed;
                    MouseWheelGrid.Visibility = Visibility.Collapsed;
                }
                else if (selectedIndex == 3) // Mouse wheel
                {
                    MouseButtonGrid.Visibility = Visibility.Collapsed;
                    MouseWheelGrid.Visibility = Visibility.Visible;
                }
            }
            else if (selectedIndex == 6) // ImageSearchClick
            {
                KeyEventsPanel.Visibility = Visibility.Collapsed;
                MouseEventsPanel.Visibility = Visibility.Collapsed;
                ImageSearchPanel.Visibility = Visibility.Visible;
            }
        }

        private void WheelDirectionComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (WheelDeltaTextBox == null) return;
            int index = WheelDirectionComboBox.SelectedIndex;
            // Up and Down fix the delta at 120 or -120 and lock the box; the custom entry only
            // unlocks it, keeping the current value.
            if (index == 0) // Up
            {
                WheelDeltaTextBox.Text = "120";
                WheelDeltaTextBox.IsEnabled = false;
            }
            else if (index == 1) // Down
            {
                WheelDeltaTextBox.Text = "-120";
                WheelDeltaTextBox.IsEnabled = false;
            }
            else
            {
                WheelDeltaTextBox.IsEnabled = true;
            }
        }

        private void KeyCodeTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any integer reaches UpdateResolvedKeyLabel, including one that is no defined key.
            if (int.TryParse(KeyCodeTextBox.Text, out int vk))
            {
                UpdateResolvedKeyLabel(vk);
            }
            else
            {
                ResolvedKeyTextBlock.Text = "Invalid Code";
            }
        }

        private void UpdateResolvedKeyLabel(int vk)
        {
            try
            {
                // Keys is a flags enum, so e.g. 65 shows as "A", combined modifier bits show as
                // comma-separated names, and an undefined value shows as its number.
                System.Windows.Forms.Keys keys = (System.Windows.Forms.Keys)vk;
                ResolvedKeyTextBlock.Text = keys.ToString();
            }
            catch
            {
                ResolvedKeyTextBlock.Text = $"VK: {vk}";
            }
        }

        private void CaptureKey_Click(object sender, RoutedEventArgs e)
        {
            CaptureKeyButton.Content = "...Press Key...";
            CaptureKeyButton.IsEnabled = false;

            // One-shot global keyboard hook: the first key pressed anywhere fills the code box and
            // restores the button.
            _pickKeyboardHook = new LowLevelKeyboardHook();
            _pickKeyboardHook.OnKeyDown += (s, ev) =>
            {
                // Dispatcher.Invoke runs the control updates on the window's UI thread.
                this.Dispatcher.Invoke(() =>
                {
                    int vk = (int)ev.KeyCode;
                    KeyCodeTextBox.Text = vk.ToString();
                    UpdateResolvedKeyLabel(vk);

                    CaptureKeyButton.Content = "Press Key...";
                    CaptureKeyButton.IsEnabled = true;

                    // Clearing the field after uninstalling stops OnClosed from uninstalling the
                    // same hook again.
                    _pickKeyboardHook.Uninstall();
                    _pickKeyboardHook = null;
                });
            };
            _pickKeyboardHook.Install();
        }

        private void PickCoordinate_Click(object sender, RoutedEventArgs e)
        {
            // The caption and opacity are saved so the click handler can restore them.
            object originalContent = PickCoordinateButton.Content;
            PickCoordinateButton.Content = "...Click Screen...";
            PickCoordinateButton.IsEnabled = false;
            double originalOpacity = this.Opacity;
            // At 10% opacity the window barely hides what lies behind it, so the user can click
            // the target point; the hook reports that click's X and Y.
            this.Opacity = 0.1;

            _pickMouseHook = new LowLevelMouseHook();
            _pickMouseHook.OnMouseDown += (s, ev) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    MouseXTextBox.Text = ev.X.ToString();
                    MouseYTextBox.Text = ev.Y.ToString();

                    PickCoordinateButton.Content = originalContent;
                    PickCoordinateButton.IsEnabled = true;
                    this.Opacity = originalOpacity;

                    _pickMouseHook.Uninstall();
                    _pickMouseHook = null;
                });
            };
            _pickMouseHook.Install();
        }

        private void RefreshTemplates()
        {
            // Captured in a local before ItemsSource is replaced, because that replacement can
            // raise TemplateListBox_SelectionChanged, which overwrites selectedTemplateName.
            string? previousTemplate = selectedTemplateName ?? TemplateListBox.SelectedItem as string;
            var names = MacroImageTemplateStore.GetTemplateNames();
            TemplateListBox.ItemsSource = names;
            if (!string.IsNullOrWhiteSpace(previousTemplate) && names.Contains(previousTemplate))
            {
                TemplateListBox.SelectedItem = previousTemplate;
                selectedTemplateName = previousTemplate;
            }
            else if (names.Count > 0)
            {
                TemplateListBox.SelectedIndex = 0;
                selectedTemplateName = TemplateListBox.SelectedItem as string;
            }
        }

        private void CaptureTemplate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selector = new ScreenRegionSelectorWindow
                {
                    Owner = this
                };
                selector.ShowDialog();
                // When the selector returns no bitmap, nothing is saved.
                if (selector.SelectedBitmap == null) return;

                // The captured bitmap is disposed once written to disk; the preview is reloaded
                // from the saved file by the selection handler.
                using (var captured = selector.SelectedBitmap)
                {
                    string templateName = MacroImageTemplateStore.SaveTemplate(captured);
                    // Set before RefreshTemplates so the new file becomes the kept selection
                    // rather than the first name.
                    selectedTemplateName = templateName;
                    RefreshTemplates();
                    TemplateListBox.SelectedItem = templateName;
                    selectedTemplateName = templateName;
                    FoeTools.outInfo("Macro template saved: " + templateName);
                }
            }
            finally
            {
                // Runs even if saving throws, bringing focus back to this window after the
                // selector closes.
                Activate();
            }
        }

        private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
        {
            string? templateName = TemplateListBox.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(templateName)) return;

            // A false result means the file was already gone, and the preview and list are left as
            // they are.
            if (MacroImageTemplateStore.DeleteTemplate(templateName))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Template deleted.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                // The deleted name is no longer listed, so RefreshTemplates selects the first
                // remaining file.
                RefreshTemplates();
            }
        }

        private void TemplateListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string? templateName = TemplateListBox.SelectedItem as string;
            selectedTemplateName = templateName;
            // Both this branch and the missing-file branch below clear the preview and dispose the
            // held copy.
            if (string.IsNullOrWhiteSpace(templateName))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Select a template or capture a new one.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                return;
            }

            string templatePath = MacroImageTemplateStore.GetTemplatePath(templateName);
            if (!System.IO.File.Exists(templatePath))
            {
                PreviewImage.Source = null;
                TemplateInfoText.Text = "Template file is missing.";
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = null;
                return;
            }

            // Bitmap.FromFile keeps the file open until disposed, so a copy is kept and the loaded
            // image is released right away, leaving the file free to delete.
            using (var bmp = (Bitmap)Bitmap.FromFile(templatePath))
            {
                currentTemplateBitmap?.Dispose();
                currentTemplateBitmap = new Bitmap(bmp);
                PreviewImage.Source = ConvertBitmap(bmp);
                TemplateInfoText.Text = $"{templateName} ({bmp.Width}x{bmp.Height})";
            }
        }

        private void PickOffset_Click(object sender, RoutedEventArgs e)
        {
            if (currentTemplateBitmap == null)
            {
                FoeTools.outInfo("Select a template first.");
                return;
            }
            // Arms PreviewImage_MouseLeftButtonDown; the mode stays on until a click falls inside
            // the rendered image.
            isPickingOffset = true;
            PickOffsetHintText.Visibility = Visibility.Visible;
            TemplateInfoText.Text = "Click on the preview image to set relative offset.";
            PreviewImage.Cursor = System.Windows.Input.Cursors.Cross;
        }

        private void PickOffsetFromScreen_Click(object sender, RoutedEventArgs e)
        {
            if (currentTemplateBitmap == null)
            {
                FoeTools.outInfo("Select a template first.");
                return;
            }

            try
            {
                var picker = new ScreenClickPickerWindow
                {
                    Owner = this
                };
                // The picker records one screen click and a screen capture; if either is missing,
                // nothing changes.
                picker.ShowDialog();

                Bitmap? screen = picker.CapturedScreenBitmap;
                if (!picker.HasClick || screen == null) return;
                // The capture belongs to this method and is disposed after matching.
                using (screen)
                {
                    using var template = new Bitmap(currentTemplateBitmap);
                    // A null result means no match at the 0.92 threshold passed here.
                    System.Drawing.Point? found = ImageWorks.FindTemplateEmgu(template, screen, 0.92f);
                    if (!found.HasValue)
                    {
                        FoeTools.outInfo("Template was not found on the clicked screen.");
                        TemplateInfoText.Text = "Template not found on captured screen.";
                        return;
                    }

                    // The match position is treated as relative to the virtual screen's top-left,
                    // so its origin is added: with a monitor left at -1920, a match at x 2000 is
                    // screen x 80, and a click at screen x 130 gives offset 50.
                    var virtualScreen = System.Windows.Forms.SystemInformation.VirtualScreen;
                    int foundX = virtualScreen.Left + found.Value.X;
                    int foundY = virtualScreen.Top + found.Value.Y;
                    int offsetX = picker.ClickPoint.X - foundX;
                    int offsetY = picker.ClickPoint.Y - foundY;
                    OffsetXTextBox.Text = offsetX.ToString();
                    OffsetYTextBox.Text = offsetY.ToString();
                    TemplateInfoText.Text = $"{selectedTemplateName} screen offset set to {offsetX},{offsetY}";
                }
            }
            finally
            {
                Activate();
            }
        }

        private void PreviewImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!isPickingOffset || currentTemplateBitmap == null) return;

            double controlW = PreviewImage.ActualWidth;
            double controlH = PreviewImage.ActualHeight;
            if (controlW <= 0 || controlH <= 0) return;

            double origW = currentTemplateBitmap.Width;
            double origH = currentTemplateBitmap.Height;

            // The code assumes the preview scales the template uniformly to fit and centers it, so
            // the click is shifted by the margin and divided by the scale: a 200×100 template in a
            // 400×400 control gets scale 2, a 400×200 render and a vertical margin of 100, and a
            // click at (100,150) maps to pixel (50,25).
            double scale = Math.Min(controlW / origW, controlH / origH);
            double renderW = origW * scale;
            double renderH = origH * scale;

            double offsetX = (controlW - renderW) / 2.0;
            double offsetY = (controlH - renderH) / 2.0;

            var clickPos = e.GetPosition(PreviewImage);
            double clickX = clickPos.X - offsetX;
            double clickY = clickPos.Y - offsetY;

            // Clicks in the empty margins are ignored and picking mode stays on.
            if (clickX < 0 || clickY < 0 || clickX > renderW || clickY > renderH)
            {
                return;
            }

            int templatePxX = (int)Math.Round(clickX / scale);
            int templatePxY = (int)Math.Round(clickY / scale);

            // Clamped to 0 through the width or height inclusive, so a click on the far edge can
            // give the width itself.
            templatePxX = Math.Max(0, Math.Min(currentTemplateBitmap.Width, templatePxX));
            templatePxY = Math.Max(0, Math.Min(currentTemplateBitmap.Height, templatePxY));

            // Template-relative offsets go into the same boxes the screen picker fills.
            OffsetXTextBox.Text = templatePxX.ToString();
            OffsetYTextBox.Text = templatePxY.ToString();

            isPickingOffset = false;
            PickOffsetHintText.Visibility = Visibility.Collapsed;
            PreviewImage.Cursor = System.Windows.Input.Cursors.Arrow;
            TemplateInfoText.Text = $"{selectedTemplateName} ({currentTemplateBitmap.Width}x{currentTemplateBitmap.Height}) offset set to {templatePxX},{templatePxY}";
        }

        /// <summary>
        /// Fields for step types other than the one selected are left as they were. A validation
        /// failure returns without closing, leaves the step unchanged, and IsSaved stays false.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string name = StepNameTextBox.Text;
            // The delay counts from the previous step: previous 1000 and delay 250 give timestamp
            // 1250.
            if (!long.TryParse(DelayTextBox.Text, out long delayMs) || delayMs < 0)
            {
                MessageBox.Show("Please enter a valid non-negative delay from the previous step.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            long newTimestamp = _previousTimestamp + delayMs;
            // Change in this step's time, e.g. old 1300 and new 1250 give -50, added to every
            // later step so the gaps between them stay the same.
            long timeOffset = newTimestamp - _event.Timestamp;

            int stepTypeIndex = StepTypeComboBox.SelectedIndex;
            MacroEventType newType = stepTypeIndex switch
            {
                0 => MacroEventType.MouseDown,
                1 => MacroEventType.MouseUp,
                2 => MacroEventType.MouseMove,
                3 => MacroEventType.MouseWheel,
                4 => MacroEventType.KeyDown,
                5 => MacroEventType.KeyUp,
                6 => MacroEventType.ImageSearchClick,
                _ => MacroEventType.MouseDown
            };

            if (newType == MacroEventType.KeyDown || newType == MacroEventType.KeyUp)
            {
                if (!int.TryParse(KeyCodeTextBox.Text, out int kc))
                {
                    MessageBox.Show("Please enter a valid key code.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _event.KeyCode = kc;
            }
            else if (newType == MacroEventType.MouseDown || newType == MacroEventType.MouseUp || newType == MacroEventType.MouseMove || newType == MacroEventType.MouseWheel)
            {
                if (!int.TryParse(MouseXTextBox.Text, out int mx) || !int.TryParse(MouseYTextBox.Text, out int my))
                {
                    MessageBox.Show("Please enter valid numeric X and Y coordinates.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (newType == MacroEventType.MouseDown || newType == MacroEventType.MouseUp)
                {
                    // The button is stored only for down and up steps.
                    _event.Button = MouseButtonComboBox.SelectedIndex == 1 ? System.Windows.Forms.MouseButtons.Right : System.Windows.Forms.MouseButtons.Left;
                }
                else if (newType == MacroEventType.MouseWheel)
                {
                    if (!int.TryParse(WheelDeltaTextBox.Text, out int delta))
                    {
                        MessageBox.Show("Please enter a valid numeric wheel scroll delta (e.g. 120 or -120).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _event.WheelDelta = delta;
                }
                // Coordinates are stored for all four mouse types, wheel included.
                _event.MouseX = mx;
                _event.MouseY = my;
            }
            else if (newType == MacroEventType.ImageSearchClick)
            {
                // Falls back to the list selection when no name is remembered.
                string? templateName = selectedTemplateName ?? TemplateListBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(templateName))
                {
                    MessageBox.Show("Please select an image template.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!int.TryParse(OffsetXTextBox.Text, out int offsetX) ||
                    !int.TryParse(OffsetYTextBox.Text, out int offsetY) ||
                    !int.TryParse(SpreadTextBox.Text, out int spread) ||
                    !int.TryParse(WaitTimeoutTextBox.Text, out int waitTimeout))
                {
                    MessageBox.Show("Please enter valid numeric values for offsets, spread, and timeout.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A negative spread becomes 0 and a negative timeout becomes 10000 ms, instead of
                // failing the check.
                if (spread < 0) spread = 0;
                if (waitTimeout < 0) waitTimeout = 10000;

                _event.TemplateName = templateName;
                _event.SearchOffsetX = offsetX;
                _event.SearchOffsetY = offsetY;
                _event.SearchSpread = spread;
                _event.ImageSearchMode = ActionModeComboBox.SelectedIndex == 1 ? MacroImageSearchMode.WaitOnly : MacroImageSearchMode.ClickRelative;
                _event.WaitTimeoutMs = waitTimeout;
            }

            _event.Type = newType;
            _event.StepName = name;
            _event.Timestamp = newTimestamp;

            // Only a step found in the list shifts its successors; a new step has index -1 and
            // shifts nothing.
            if (timeOffset != 0 && _allEvents != null && _eventIndex >= 0 && _eventIndex < _allEvents.Count)
            {
                for (int i = _eventIndex + 1; i < _allEvents.Count; i++)
                {
                    _allEvents[i].Timestamp += timeOffset;
                }
            }

            IsSaved = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the template copy and any hook still armed because the window closed while
            // a capture was pending.
            currentTemplateBitmap?.Dispose();
            _pickKeyboardHook?.Uninstall();
            _pickMouseHook?.Uninstall();
            base.OnClosed(e);
        }

        /// <summary>
        /// GetHbitmap creates a GDI bitmap handle that the caller must free with this call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private static BitmapSource ConvertBitmap(Bitmap bmp)
        {
            IntPtr hBitmap = bmp.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Runs whether or not the conversion succeeds, so the handle is freed in both
                // cases.
                DeleteObject(hBitmap);
            }
        }
    }
}
