/*
 * Runs Windows text recognition on a System.Drawing bitmap and returns the recognized text as a
 * string. Both synchronous wrappers run ReadTextAsync on a pool task and block for its result,
 * turning any exception into an "Error: " string. ReadTextAsync may copy the image onto a larger
 * padded canvas and threshold it by colour to black on white. It then encodes the image as PNG,
 * decodes it into a WinRT SoftwareBitmap and passes it to an English OcrEngine. The text can be
 * filtered to allowed characters, and the processed image is saved when debug capture is on.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Globalization; // For setting language

namespace FoeHelper2
{
    public static class MicrosoftOCR
    {
        /// <summary>
        /// Synchronous wrapper that reads digits (or the given allowed characters) only.
        /// </summary>
        public static string ReadNumbers(Bitmap bmp, string allowedChars = "1234567890", string colorFix = null)
        {
            try
            {
                // Task.Run makes the awaits inside resume on pool threads rather than on the
                // caller's context, which this call blocks.
                return Task.Run(() => ReadTextAsync(bmp, allowedChars, colorFix)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Failures come back as ordinary text, so callers can tell them apart from
                // recognized digits only by this prefix.
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads text from a bitmap using Windows.Media.Ocr with built-in upscaling to boost small text accuracy.
        /// </summary>
        public static string ReadText(Bitmap bmp, string colorFix = null)
        {
            try
            {
                // Passing null for allowedChars skips the character filter, so all recognized text
                // is returned.
                return Task.Run(() => ReadTextAsync(bmp, null, colorFix)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        public static async Task<string> ReadTextAsync(Bitmap bmp, string allowedChars = null, string colorFix = null)
        {
            // The caller keeps ownership of bmp; ownsInputBmp records whether a copy was made, so
            // the finally block disposes only that copy.
            Bitmap inputBmp = bmp;
            bool ownsInputBmp = false;

            // --- SCALING & PADDING ---
            int scale = 1;
            // Scale up small images so both sides reach at least 50 pixels.
            while (bmp.Width * scale < 50 || bmp.Height * scale < 50) scale++; 

            // A copy is made whenever scaling or masking is needed, so the mask never writes into
            // the caller's bitmap. For example, a 20x12 bitmap gets scale 5 (12*5=60) and becomes
            // a 140x100 canvas with the 20-pixel pad on each side.
            if (scale > 1 || bmp.Width < 50 || bmp.Height < 50 || !string.IsNullOrEmpty(colorFix))
            {
                int pad = 20;
                int nw = bmp.Width * scale + (pad * 2);
                int nh = bmp.Height * scale + (pad * 2);
                inputBmp = new Bitmap(nw, nh);
                using (Graphics g = Graphics.FromImage(inputBmp))
                {
                    // The padding is filled with the top-left pixel's colour so the border blends
                    // with the image background.
                    Color bgColor = bmp.GetPixel(0, 0);
                    g.Clear(bgColor);
                    // Nearest-neighbour scaling keeps upscaled glyph edges hard instead of
                    // blurring them into the background.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(bmp, pad, pad, bmp.Width * scale, bmp.Height * scale);
                }
                ownsInputBmp = true;
            }

            // Pre-process: Apply color mask for high-contrast text (like gold icons)
            if (!string.IsNullOrEmpty(colorFix))
            {
                // The colour may be given with or without the leading '#'.
                if (!colorFix.StartsWith("#")) colorFix = "#" + colorFix;
                var target = System.Drawing.ColorTranslator.FromHtml(colorFix);
                // The tolerance is a sum of per-channel differences, ranging from 0 to 765. A
                // pixel off by 40 in every channel scores 120 and counts as text, while one off by
                // 41 scores 123 and turns white.
                int tol = 120;
                for (int iy = 0; iy < inputBmp.Height; iy++)
                {
                    for (int ix = 0; ix < inputBmp.Width; ix++)
                    {
                        var p = inputBmp.GetPixel(ix, iy);
                        // Calculate color distance manually to avoid setting up vectors
                        int dist = Math.Abs(p.R - target.R) + Math.Abs(p.G - target.G) + Math.Abs(p.B - target.B);
                        if (dist <= tol)
                        {
                            inputBmp.SetPixel(ix, iy, Color.Black); // Match! -> It's the text
                        }
                        else
                        {
                            inputBmp.SetPixel(ix, iy, Color.White); // Background
                        }
                    }
                }
            }

            try
            {
                using (var ms = new MemoryStream())
                {
                    // Save as a standard format the WinRT decoder recognizes
                    inputBmp.Save(ms, ImageFormat.Png);
                    // The stream must be rewound after saving, or the decoder would start reading
                    // at its end.
                    ms.Position = 0;

                    // Decode the image using WinRT
                    var decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
                    
                    // Supported pixel formats for OcrEngine usually require standard Gray8 or BGRA8
                    var softwareBitmap = await decoder.GetSoftwareBitmapAsync(
                        BitmapPixelFormat.Bgra8, 
                        BitmapAlphaMode.Ignore);

                    // Initialize Microsoft's OCR engine for English
                    var engine = OcrEngine.TryCreateFromLanguage(new Language("en-US"));
                    // TryCreateFromLanguage gives null when English recognition is unavailable;
                    // the finally block still disposes any copy.
                    if (engine == null) {
                        return "Engine Fail";
                    }
                    var result = await engine.RecognizeAsync(softwareBitmap);

                    string text = result.Text;
                    
                    // If requested to filter strictly:
                    if (!string.IsNullOrEmpty(allowedChars))
                    {
                        // Every other character is dropped, including spaces and line breaks, so
                        // "1 234" becomes "1234".
                        text = new string(text.Where(c => allowedChars.Contains(c)).ToArray());
                    }

                    if (FoeTools.IsDebugCaptureEnabled)
                    {
                        try
                        {
                            // Slashes are replaced before sanitizing so they stay visible in the
                            // file name, which also carries the time to the millisecond.
                            string safeTextPart = FoeTools.SanitizeDebugFileName(text.Replace("/", "-slash-"));
                            if (string.IsNullOrWhiteSpace(safeTextPart)) safeTextPart = "EMPTY";
                            FoeTools.SaveDebugBitmap(inputBmp, "ocr-microsoft", $"{DateTime.Now:HHmmss_fff}_{safeTextPart}");
                        }
                        catch
                        {
                            // Debug capture only; ignore failures here.
                        }
                    }
                    
                    return text;
                }
            }
            finally
            {
                // A using block can't be used here because inputBmp may be the caller's own
                // bitmap.
                if (ownsInputBmp) inputBmp.Dispose();
            }
        }
    }
}
