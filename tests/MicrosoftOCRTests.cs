using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Xunit;

namespace FoeHelper2.Tests
{
    public class MicrosoftOCRTests
    {
        /// <summary>
        /// Text drawn without anti-aliasing, so every glyph pixel has exactly the ink colour,
        /// over vertical stripes of the background colours.
        /// </summary>
        private static Bitmap Text(string text, int width, int height, Color ink, params Color[] background)
        {
            var bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, height * 0.6f, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ink))
            {
                for (int x = 0; x < width; x += 3)
                    using (var stripe = new SolidBrush(background[x / 3 % background.Length]))
                        g.FillRectangle(stripe, x, 0, 3, height);
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                g.DrawString(text, font, brush, 1, 1);
            }
            return bmp;
        }

        [Fact]
        public void ReadsDigitsFromASmallBitmap()
        {
            using (Bitmap bmp = Text("4708", 44, 16, Color.Black, Color.White))
                Assert.Equal("4708", MicrosoftOCR.ReadNumbers(bmp));
        }

        [Fact]
        public void ColorFixReadsDigitsOfThatColourOnABusyBackground()
        {
            using (Bitmap bmp = Text("2319", 120, 40, Color.FromArgb(255, 200, 40), Color.RoyalBlue, Color.DarkRed, Color.SeaGreen, Color.Black))
                Assert.Equal("2319", MicrosoftOCR.ReadNumbers(bmp, "1234567890", "FFC828"));
        }

        [Fact]
        public void ReadsWords()
        {
            using (Bitmap bmp = Text("Harbor open", 200, 40, Color.Black, Color.White))
                Assert.Equal("Harbor open", MicrosoftOCR.ReadText(bmp));
        }

        [Fact]
        public void DebugCaptureSavesTheReadImageNamedByItsText()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_captures", "ocr-microsoft");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            FoeTools.IsDebugCaptureEnabled = true;
            try
            {
                using (Bitmap bmp = Text("815", 60, 30, Color.Black, Color.White))
                    Assert.Equal("815", MicrosoftOCR.ReadNumbers(bmp));
            }
            finally
            {
                FoeTools.IsDebugCaptureEnabled = false;
            }
            Assert.Single(Directory.GetFiles(folder, "*_815.png"));
        }

        [Fact]
        public void FailedReadComesBackAsErrorText()
        {
            Bitmap bmp = Text("1", 60, 60, Color.Black, Color.White);
            bmp.Dispose();
            Assert.StartsWith("Error: ", MicrosoftOCR.ReadNumbers(bmp));
            Assert.StartsWith("Error: ", MicrosoftOCR.ReadText(bmp));
        }
    }
}
