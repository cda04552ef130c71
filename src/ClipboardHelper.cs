/*
 * Copies text to the clipboard on the UI dispatcher and reports the outcome through
 * FoeTools.outInfo. When the clipboard is locked, it instead focuses and selects the given text
 * box so the user can copy by hand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FoeHelper2;

public static class ClipboardHelper
{
    public static void CopyToClipboard(string text, TextBox fallbackTextBox)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // The copy is queued at Background priority, so this call returns at once and the copy
        // runs later on the UI thread.
        Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() =>
            {
                try
                {
                    Clipboard.SetText(text);
                    FoeTools.outInfo("📋 Copied to clipboard", false, false);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    FoeTools.outInfo("📋 Clipboard busy — text selected, press Ctrl+C", false, false);
                    if (fallbackTextBox != null)
                    {
                        fallbackTextBox.Focus();
                        fallbackTextBox.SelectAll();
                    }
                }
                catch (Exception ex)
                {
                    FoeTools.outInfo("❌ Clipboard error: " + ex.Message, false, false);
                }
            })
        );
    }
}
